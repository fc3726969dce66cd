/*
 * Empty view class registered with the Objective-C runtime, so the QuestionCheckItem nib can
 * create it through either the handle or the coder constructor.
 */
using System;
using Foundation;
using AppKit;

namespace FennoNo.SmartJobManager.Mac
{
    [Register("QuestionCheckItem")]
    public partial class QuestionCheckItem : NSView
    {
        public QuestionCheckItem(IntPtr handle):base(handle)
        {
            Initialize();
        }

        [Export("initWithCoder:")]
        public QuestionCheckItem(NSCoder coder):base(coder)
        {
            Initialize();
        }

        void Initialize()
        {
        }
    }
}
