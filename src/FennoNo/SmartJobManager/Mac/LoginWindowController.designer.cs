using Foundation;
using AppKit;

namespace FennoNo.SmartJobManager.Mac
{
    [Register("LoginWindowController")]
    partial class LoginWindowController
    {
        [Outlet]
        AppKit.NSTabView TabView { get; set; }

        void ReleaseDesignerOutlets()
        {
            if (TabView != null)
            {
                TabView.Dispose();
                TabView = null;
            }
        }
    }
}
