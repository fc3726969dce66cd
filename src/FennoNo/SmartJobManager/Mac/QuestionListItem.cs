/*
 * Empty view class registered with the Objective-C runtime, so the QuestionListItem nib can create
 * it through either the handle or the coder constructor.
 */
using System;
using Foundation;
using AppKit;

namespace FennoNo.SmartJobManager.Mac
{
    [Register("QuestionListItem")]
    public partial class QuestionListItem : NSView
    {
        public QuestionListItem(IntPtr handle):base(handle)
        {
            Initialize();
        }

        [Export("initWithCoder:")]
        public QuestionListItem(NSCoder coder):base(coder)
        {
            Initialize();
        }

        void Initialize()
        {
        }
    }
}
