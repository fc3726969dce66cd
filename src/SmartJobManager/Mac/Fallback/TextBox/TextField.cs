/*
 * Text field that raises ValueChanged with its current text after every key release, so
 * subscribers see each edit as it is typed.
 */
using System;
using AppKit;
using Foundation;

namespace SmartJobManager.Mac.Fallback.TextBox
{
    [Register("TextField")]
    public class TextField : NSTextField
    {
        public EventHandler<string> ValueChanged;

        public TextField(IntPtr handle) : base(handle)
        {            
        }

        public override void KeyUp(NSEvent theEvent)
        {
            ValueChanged?.Invoke(this, StringValue);
        }
    }
}
