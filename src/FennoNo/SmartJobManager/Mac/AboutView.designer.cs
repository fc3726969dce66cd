using Foundation;

namespace FennoNo.SmartJobManager.Mac
{
    [Register("AboutView")]
    partial class AboutView
    {
        [Outlet]
        AppKit.NSTextField AppCopyrightText { get; set; }

        [Outlet]
        AppKit.NSTextField AppTitleText { get; set; }

        [Outlet]
        AppKit.NSTextField AppVersionText { get; set; }

        void ReleaseDesignerOutlets()
        {
            if (AppTitleText != null)
            {
                AppTitleText.Dispose();
                AppTitleText = null;
            }

            if (AppVersionText != null)
            {
                AppVersionText.Dispose();
                AppVersionText = null;
            }

            if (AppCopyrightText != null)
            {
                AppCopyrightText.Dispose();
                AppCopyrightText = null;
            }
        }
    }
}
