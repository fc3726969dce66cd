using Foundation;

namespace FennoNo.SmartJobManager.Mac
{
    [Register("SettingsView")]
    partial class SettingsView
    {
        [Outlet]
        AppKit.NSTextField AlterServerFileText { get; set; }

        [Outlet]
        AppKit.NSComboBox AuthMethod { get; set; }

        [Outlet]
        AppKit.NSButton HelpButton { get; set; }

        [Outlet]
        AppKit.NSButton IDCardCheck { get; set; }

        [Outlet]
        AppKit.NSButton PinCheck { get; set; }

        [Outlet]
        AppKit.NSButton RememberMeCheck { get; set; }

        [Outlet]
        AppKit.NSButton SecureCommunicationCheck { get; set; }

        [Outlet]
        AppKit.NSTextField ServerAddressText { get; set; }

        [Outlet]
        AppKit.NSTextField ServerPortText { get; set; }

        [Outlet]
        AppKit.NSButton SwitchServersCheck { get; set; }

        [Outlet]
        AppKit.NSButton UsernamePwdCheck { get; set; }

        [Action("AuthMethodCombo:")]
        partial void AuthMethodCombo(AppKit.NSComboBox sender);

        [Action("CancelClicked:")]
        partial void CancelClicked(AppKit.NSButton sender);

        [Action("HelpClicked:")]
        partial void HelpClicked(Foundation.NSObject sender);

        [Action("SaveClicked:")]
        partial void SaveClicked(AppKit.NSButton sender);

        [Action("SwitchServersCheckClicked:")]
        partial void SwitchServersCheckClicked(AppKit.NSButton sender);

        void ReleaseDesignerOutlets()
        {
            if (AlterServerFileText != null)
            {
                AlterServerFileText.Dispose();
                AlterServerFileText = null;
            }

            if (AuthMethod != null)
            {
                AuthMethod.Dispose();
                AuthMethod = null;
            }

            if (IDCardCheck != null)
            {
                IDCardCheck.Dispose();
                IDCardCheck = null;
            }

            if (PinCheck != null)
            {
                PinCheck.Dispose();
                PinCheck = null;
            }

            if (RememberMeCheck != null)
            {
                RememberMeCheck.Dispose();
                RememberMeCheck = null;
            }

            if (HelpButton != null)
            {
                HelpButton.Dispose();
                HelpButton = null;
            }

            if (SecureCommunicationCheck != null)
            {
                SecureCommunicationCheck.Dispose();
                SecureCommunicationCheck = null;
            }

            if (ServerAddressText != null)
            {
                ServerAddressText.Dispose();
                ServerAddressText = null;
            }

            if (ServerPortText != null)
            {
                ServerPortText.Dispose();
                ServerPortText = null;
            }

            if (SwitchServersCheck != null)
            {
                SwitchServersCheck.Dispose();
                SwitchServersCheck = null;
            }

            if (UsernamePwdCheck != null)
            {
                UsernamePwdCheck.Dispose();
                UsernamePwdCheck = null;
            }
        }
    }
}
