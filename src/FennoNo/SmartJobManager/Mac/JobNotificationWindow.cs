/*
 * Window class registered with the runtime so a nib can create it; it adds no behaviour beyond the
 * two runtime constructors.
 */
using System;
using Foundation;
using AppKit;

namespace FennoNo.SmartJobManager.Mac
{
    [Register("JobNotificationWindow")]
    public class JobNotificationWindow : NSWindow
    {
        public JobNotificationWindow(IntPtr handle) : base(handle)
        {
        }

        [Export("initWithCoder:")]
        public JobNotificationWindow(NSCoder coder) : base(coder)
        {
        }
    }
}
