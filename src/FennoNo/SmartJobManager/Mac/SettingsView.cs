/*
 * Provides the settings panel and a digit-only formatter for its port field. On nib load the view
 * copies the stored UniversalSettings into its controls and enables the login-option checkboxes to
 * match the authentication mode. Changing the mode combo box applies that rule again. Save reads
 * every control into a new UniversalSettings and stores it unless global settings exist, reporting
 * that case or any exception in an alert. Cancel closes the window.
 */
using System;
using System.Linq;
using AppKit;
using FennoNo.SmartJobManager.Mac.Control;
using Foundation;
using FennoNo.SmartJobManager.Library;

namespace FennoNo.SmartJobManager.Mac
{
    #region Inner Classes

    /// <summary>
    /// Accepts an edit only if it is empty or all digits. Otherwise it rejects the edit and offers
    /// the digits-only text as a replacement, so typing "80a80" leaves "8080".
    /// </summary>
    public class NumberOnlyFormatter : NSNumberFormatter
    {
        public override bool IsPartialStringValid(string partialString, out string newString, out NSString error)
        {
            newString = partialString;
            error = new NSString(string.Empty);
            if (partialString.Length == 0)
                return true;

            if (partialString.All(char.IsDigit))
                return true;

            newString = new string(partialString.Where(char.IsDigit).ToArray());
            return false;
        }
    }

    #endregion
    public partial class SettingsView:NSView
    {
        #region Properties

        #region Instance

        #endregion
        #endregion

        #region Constructors

        public SettingsView(IntPtr handle) : base(handle)
        {
           Initialize();
        }

        [Export("initWithCoder:")]
        public SettingsView(NSCoder coder) : base(coder)
        {
            Initialize();
        }

        #endregion

        #region Private Helpers

        void Initialize()
        {
        }

        /// <summary>
        /// Combo box indexes are cast straight to AuthenticationModes, so the item order must match
        /// the enum order. UserList enables only Remember me; Authentication enables it and all
        /// three login methods; MachineSession disables all four. Any other value throws.
        /// </summary>
        private void UpdateAuthMethodComboBox(UniversalSettings.AuthenticationModes authMethodIndex)
        {
            switch (authMethodIndex)
            {
                case UniversalSettings.AuthenticationModes.UserList:
                    RememberMeCheck.Enabled = true;
                    UsernamePwdCheck.Enabled = IDCardCheck.Enabled = PinCheck.Enabled = false;
                    break;
                case UniversalSettings.AuthenticationModes.Authentication:
                    RememberMeCheck.Enabled = true;
                    UsernamePwdCheck.Enabled = IDCardCheck.Enabled = PinCheck.Enabled = true;
                    break;
                case UniversalSettings.AuthenticationModes.MachineSession:
                    RememberMeCheck.Enabled = false;
                    UsernamePwdCheck.Enabled = IDCardCheck.Enabled = PinCheck.Enabled = false;
                    break;
                default:
                    throw new Exception("Unknown authentication method selected!");
            }
        }


        /// <summary>
        /// Writes the stored settings into the controls, then applies the enable rules for the
        /// stored mode, so the checkbox enable states match that mode rather than the nib defaults.
        /// </summary>
        private void RefreshSettings()
        {
            ServerAddressText.StringValue = UniversalSettings.FennoNoAddress;
            ServerPortText.StringValue = UniversalSettings.Port.ToString();
            SecureCommunicationCheck.State = UniversalSettings.Ssl ? NSCellStateValue.On : NSCellStateValue.Off;

            // The stored mode's numeric value is used as the combo box index.
            AuthMethod.SelectItem(Convert.ToInt32(UniversalSettings.AuthenticationType));

            PinCheck.State = UniversalSettings.HasAuthenticationByPin? NSCellStateValue.On : NSCellStateValue.Off;
            UsernamePwdCheck.State = UniversalSettings.HasAuthenticationByUserAndPassword? NSCellStateValue.On : NSCellStateValue.Off;
            IDCardCheck.State = UniversalSettings.HasAuthenticationByCard? NSCellStateValue.On : NSCellStateValue.Off;
            RememberMeCheck.State = UniversalSettings.RememberMeOption ? NSCellStateValue.On : NSCellStateValue.Off;

            UpdateAuthMethodComboBox(UniversalSettings.AuthenticationType);

            AlterServerFileText.StringValue = UniversalSettings.AlterServerInfoCsvFile;
            SwitchServersCheck.State = UniversalSettings.AlterServerInfo ? NSCellStateValue.On : NSCellStateValue.Off;
        }
        #endregion

        #region Overriden Methods

        public override void AwakeFromNib()
        {
            base.AwakeFromNib();

            AuthMethod.SelectItem(1);

            RefreshSettings();

            AuthMethod.PerformClick(AuthMethod);

            ServerPortText.Formatter = new NumberOnlyFormatter();

            // The help button stays visible only when Branding equals the enum name "FennoNo".
            if (Constants.Branding != Enum.GetName(typeof(Constants.Brands), Constants.Brands.FennoNo))
                HelpButton.Hidden = true;


        }
        #endregion

        #region Actions

        #region AuthMethodCombo

        partial void AuthMethodCombo(NSComboBox sender)
        {
            UpdateAuthMethodComboBox((UniversalSettings.AuthenticationModes)Convert.ToInt32(sender.SelectedIndex));
        }

        #endregion

        #region CancelClicked

        partial void CancelClicked(NSButton sender)
        {
            Window.Close();

        }
        #endregion

        #region HelpClicked

        partial void HelpClicked(NSObject sender)
        {
            // Help is opened through the shared SettingsViewController, which is built if none
            // exists yet.
            SettingsViewController.Instance.OpenSettingHelp();
        }
        #endregion

        #region SaveClicked

        partial void SaveClicked(NSButton sender)
        {
            try
            {
                var universalSettings = new UniversalSettings();

                universalSettings.SetupFennoNoAddress = ServerAddressText.StringValue;
                // Non-numeric port text, such as an empty field, makes Convert.ToInt32 throw, and
                // the catch below reports it in the critical alert.
                universalSettings.SetupPort = Convert.ToInt32(ServerPortText.StringValue);

                // Checkbox states convert to their enum values: On gives 1 and Off gives 0.
                universalSettings.RememberMe = Convert.ToInt32(RememberMeCheck.State);

                universalSettings.AlterServer = Convert.ToInt32(SwitchServersCheck.State);

                universalSettings.SetupSsl = Convert.ToInt32(SecureCommunicationCheck.State);

                // Login methods are packed as letters in the order p, u, c. PIN and ID card
                // checked gives "pc"; none checked gives an empty string.
                universalSettings.SetupLoginType = PinCheck.State == NSCellStateValue.On ? "p" : string.Empty;
                universalSettings.SetupLoginType += UsernamePwdCheck.State == NSCellStateValue.On ? "u" : string.Empty;
                universalSettings.SetupLoginType += IDCardCheck.State == NSCellStateValue.On ? "c" : string.Empty;

                universalSettings.SetupAuthenticationType = Convert.ToInt32(AuthMethod.SelectedIndex);

                universalSettings.AlterServerCsvFile = AlterServerFileText.StringValue;

                // When global settings exist, nothing is stored and the window stays open, with an
                // informational alert explaining why.
                if (UniversalSettings.HasGlobalSettings == false)
                {
                    UniversalSettings.StoreSettingsForMac(universalSettings);
                    Window.Close();
                }
                else
                {
                    var error = new NSAlert()
                    {
                        AlertStyle = NSAlertStyle.Informational,
                        InformativeText = "SaveSettingsAdminError".Translate(),
                        MessageText = "InfoSavingSettingsTitle".Translate()
                    };

                    error.RunModal();
                }
            }
            catch (Exception ex)
            {
                // Any failure while reading controls or storing settings ends here; the exception
                // message is appended to the translated error text.
                var error = new NSAlert()
                {
                    AlertStyle = NSAlertStyle.Critical,
                    InformativeText = "ErrorWhileSavingSettings".Translate() + ":" + ex.Message,
                    MessageText = "ErrorWhileSavingSettingsTitle".Translate()
                };

                error.RunModal();
            }
        }
        #endregion

        #region SwitchServersCheckClicked

        partial void SwitchServersCheckClicked(NSButton sender)
        {
            // The CSV file field can be edited only while server switching is checked.
            AlterServerFileText.Enabled = sender.State == NSCellStateValue.On;
        }
        #endregion


        #endregion
    }
}
