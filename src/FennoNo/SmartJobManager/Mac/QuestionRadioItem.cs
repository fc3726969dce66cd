/*
 * Empty view class registered with the Objective-C runtime, so the QuestionRadioItem nib can
 * create it through either the handle or the coder constructor.
 */
using System;
using Foundation;
using AppKit;

namespace FennoNo.SmartJobManager.Mac
{
    [Register("QuestionRadioItem")]
    public partial class QuestionRadioItem : NSView
    {
        public QuestionRadioItem(IntPtr handle):base(handle)
        {
            Initialize();
        }

        [Export("initWithCoder:")]
        public QuestionRadioItem(NSCoder coder):base(coder)
        {
            Initialize();
        }

        void Initialize()
        {
        }
    }
}
