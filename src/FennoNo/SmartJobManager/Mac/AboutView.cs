using System;
using Foundation;
using FennoNo.SmartJobManager.Library;
using AppKit;

namespace FennoNo.SmartJobManager.Mac
{
    public partial class AboutView : NSView
    {
        public AboutView(IntPtr handle):base(handle)
        {
            Initialize();
        }

        [Export("initWithCoder:")]
        public AboutView(NSCoder coder):base(coder)
        {
            Initialize();
        }

        void Initialize()
		{
        }

        public override void AwakeFromNib()
        {
            base.AwakeFromNib();
            AppTitleText.StringValue = NSBundle.MainBundle.ObjectForInfoDictionary("CFBundleName").ToString();
            // Keeps the nib's label text as a prefix, so the label shows that text, a space, then
            // the project version.
            AppVersionText.StringValue = string.Format("{0} {1}", AppVersionText.StringValue, UniversalSettings.ProjectVersion);

            AppCopyrightText.StringValue = NSBundle.MainBundle.ObjectForInfoDictionary("NSHumanReadableCopyright").ToString();
        }
    }
}
