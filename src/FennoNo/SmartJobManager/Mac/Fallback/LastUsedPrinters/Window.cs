/*
 * Defines the native window class of the last-used-printers dialog, registered under the name
 * "Window" so that the nib can instantiate it. The handle constructor sets the same title-bar
 * layout as FallbackWindow and hands closing straight to Utils.OnWindowClosed. Unlike
 * FallbackWindow, it does not show itself. The coder constructor skips all of this set-up.
 * MakeKeyAndOrderFront switches the app to the regular activation policy before the window is
 * shown.
 */
using System;
using AppKit;
using CoreGraphics;
using Foundation;

namespace FennoNo.SmartJobManager.Mac.Fallback.LastUsedPrinters
{
    /// <summary>
    /// This name must match the class name given in the nib, or the nib cannot create this
    /// subclass.
    /// </summary>
    [Register("Window")]
    public class Window : NSWindow
    {
        public Window(IntPtr handle) : base(handle)
        {
            IsOpaque = false;
            ShowsToolbarButton = false;
            StyleMask = NSWindowStyle.Titled | NSWindowStyle.Closable;

            // Hide the full screen, minimize and zoom buttons
            StandardWindowButton(NSWindowButton.CloseButton);
            var fullScreenButton = StandardWindowButton(NSWindowButton.FullScreenButton);
            var miniaturizeButton = StandardWindowButton(NSWindowButton.MiniaturizeButton);
            var zoomButton = StandardWindowButton(NSWindowButton.ZoomButton);
            if (fullScreenButton != null)
            {
                fullScreenButton.Hidden = true;
            }

            if (miniaturizeButton != null)
            {
                miniaturizeButton.Hidden = true;
            }

            if (zoomButton != null)
            {
                zoomButton.Hidden = true;
            }

            AnimationBehavior = NSWindowAnimationBehavior.AlertPanel;
            // No public close event is raised here; WindowController reports the dialog's result
            // itself.
            WillClose += Utils.OnWindowClosed;
        }

        [Export("initWithCoder:")]
        public Window(NSCoder coder) : base(coder)
        {
        }

        public override void AwakeFromNib()
        {
            base.AwakeFromNib();
        }

        public override void MakeKeyAndOrderFront(NSObject sender)
        {
            NSApplication.SharedApplication.ActivationPolicy = NSApplicationActivationPolicy.Regular;
            // The activation policy is set before ordering the window front, as in FallbackWindow.
            base.MakeKeyAndOrderFront(sender);
        }
    }
}
