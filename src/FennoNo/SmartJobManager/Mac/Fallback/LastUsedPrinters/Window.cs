using System;
using AppKit;
using CoreGraphics;
using Foundation;

namespace FennoNo.SmartJobManager.Mac.Fallback.LastUsedPrinters
{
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
            var btn = StandardWindowButton(NSWindowButton.FullScreenButton);
            var btn1 = StandardWindowButton(NSWindowButton.MiniaturizeButton);
            var btn2 = StandardWindowButton(NSWindowButton.ZoomButton);
            if (btn != null)
            {
                btn.Hidden = true;
            }

            if (btn1 != null)
            {
                btn1.Hidden = true;
            }

            if (btn2 != null)
            {
                btn2.Hidden = true;
            }

            AnimationBehavior = NSWindowAnimationBehavior.AlertPanel;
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
            base.MakeKeyAndOrderFront(sender);
        }
    }
}
