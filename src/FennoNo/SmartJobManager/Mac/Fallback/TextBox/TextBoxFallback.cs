/*
 * Defines the native window class of the fallback dialog that takes a printer address typed in by
 * the user. The handle constructor makes the window titled and miniaturizable, with no closable
 * style, and hooks closing to Utils.OnWindowClosed. MakeKeyAndOrderFront switches to the regular
 * activation policy before the window is shown.
 */
using System;
using Foundation;
using FennoNo.SmartJobManager.Library.Session;

namespace FennoNo.SmartJobManager.Mac.Fallback.TextBox
{
    [Register("TextBoxFallback")]
    public class TextBoxFallback : AppKit.NSWindow
    {
        public TextBoxFallback(IntPtr handle) : base(handle)
        {
            IsOpaque = false;
            // Without the Closable flag there is no title-bar close button, so the dialog is left
            // through its own buttons.
            StyleMask = AppKit.NSWindowStyle.Miniaturizable | AppKit.NSWindowStyle.Titled;
            WillClose += Utils.OnWindowClosed;
        }

        [Export("initWithCoder:")]
        public TextBoxFallback(NSCoder coder) : base(coder)
        {
        }

        public override void AwakeFromNib()
        {
            base.AwakeFromNib();
        }

        public override void MakeKeyAndOrderFront(NSObject sender)
        {
            AppKit.NSApplication.SharedApplication.ActivationPolicy = AppKit.NSApplicationActivationPolicy.Regular;
            base.MakeKeyAndOrderFront(sender);
        }
    }
}
