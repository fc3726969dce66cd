using Foundation;
using AppKit;

namespace FennoNo.SmartJobManager.Mac
{
    [Register("SettingsWindow")]
    partial class SettingsWindow
    {
        [Outlet]
        AppKit.NSComboBox AuthMethod { get; set; }

        void ReleaseDesignerOutlets()
        {
            if (AuthMethod != null)
            {
                AuthMethod.Dispose();
                AuthMethod = null;
            }
        }
    }
}
