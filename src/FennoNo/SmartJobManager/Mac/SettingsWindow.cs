/*
 * Holds the settings dialog as a window whose values live on its SettingsWindowController. Each
 * time it is brought to the front it copies the current UniversalSettings into that controller,
 * replacing any unsaved edits. Saving first validates the fields needed by the chosen server
 * source, and the LPR port when secure printing is on. It then builds a new settings object from
 * the controller's values, parsing numeric text, and passes it to StoreSettingsForMac; the window
 * closes only if that succeeds. Testing the connection runs the same validation, passes the server
 * values to the controller's connection tester and turns the returned status into a translated
 * alert. Help opens online help for the current culture and the major.minor project version.
 */
using Foundation;
using System;
using AppKit;
using log4net;
using FennoNo.SmartJobManager.Library;
using FennoNo.SmartJobManager.Library.Extensions;
using FennoNo.SmartJobManager.Library.Settings;
using UniversalSettings = FennoNo.SmartJobManager.Library.Settings.UniversalSettings;
using System.IO;
using FennoNoSmartJobManager.FennoNo.SmartJobManager.Mac;
using FennoNo.SmartJobManager.Mac.Control;
using FennoNo.SmartJobManager.Library.Session;
using System.Globalization;

namespace FennoNo.SmartJobManager.Mac
{
    public partial class SettingsWindow : NSWindow
    {
        #region Private members

        /// <summary>
        /// Casts the owning controller on every access. Every read and write of dialog values goes
        /// through it, so the window must be owned by a SettingsWindowController.
        /// </summary>
        private SettingsWindowController _settingsWindowController
        {
            get
            {
                return (SettingsWindowController)WindowController;
            }
        }

        /// <summary>
        /// Used only to log failures when opening online help.
        /// </summary>
        private readonly ILog _log = LogManager.GetLogger(typeof(SettingsWindow));

        #endregion

        #region Constructors

        // Called when created from unmanaged code
        public SettingsWindow(IntPtr handle) : base(handle)
        {
        }
		// Called when created directly from a XIB file
		[Export("initWithCoder:")]
		public SettingsWindow(NSCoder coder) : base(coder)
		{
		}

        #endregion

        #region NSWindow Overrides

        /// <summary>
        /// Runs when the window is loaded from the nib and attaches the shared close handler to
        /// WillClose once for this window.
        /// </summary>
        public override void AwakeFromNib()
        {
            base.AwakeFromNib();

            base.WillClose += Utils.OnWindowClosed;
        }

        /// <summary>
        /// A Regular activation policy gives the app a Dock icon and menu bar while settings are
        /// open. The order matters: item 1 is selected, RefreshSettings then selects the stored
        /// mode, and PerformClick sends the combo box's action so AuthMethodCombo receives the
        /// now-selected index.
        /// </summary>
        public override void MakeKeyAndOrderFront(NSObject sender)
        {
            NSApplication.SharedApplication.ActivationPolicy = NSApplicationActivationPolicy.Regular;
            AuthMethod.SelectItem(1); // Selecting communication based
            RefreshSettings();
            AuthMethod.PerformClick(AuthMethod); // without it not visible
            base.MakeKeyAndOrderFront(sender);
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// The combo box index equals the integer value of AuthenticationModes, the same mapping
        /// AuthMethodCombo uses in reverse. Numeric settings are stored as strings because the
        /// controller holds text-field values; for example, a SetupPort of 443 becomes "443". Any
        /// unsaved edits are overwritten every time the window is shown.
        /// </summary>
        private void RefreshSettings()
        {
            AuthMethod.SelectItem(Convert.ToInt32(FennoNo.SmartJobManager.Library.Settings.UniversalSettings.AuthenticationType));
            _settingsWindowController.ServerSourceType = FennoNo.SmartJobManager.Library.Settings.UniversalSettings.Settings.ServerSourceType;
            _settingsWindowController.AuthenticationMode = FennoNo.SmartJobManager.Library.Settings.UniversalSettings.AuthenticationType;
            _settingsWindowController.CsvFile = FennoNo.SmartJobManager.Library.Settings.UniversalSettings.Settings.AlterServerCsvFile;
            _settingsWindowController.ServerAddress = FennoNo.SmartJobManager.Library.Settings.UniversalSettings.Settings.SetupFennoNoAddress;
            _settingsWindowController.ServerPort = FennoNo.SmartJobManager.Library.Settings.UniversalSettings.Settings.SetupPort.ToString();
            _settingsWindowController.ValidateCertificate = FennoNo.SmartJobManager.Library.Settings.UniversalSettings.Ssl;
            _settingsWindowController.CentralServerAddress = FennoNo.SmartJobManager.Library.Settings.UniversalSettings.Settings.CentralServerAddress;
            _settingsWindowController.CentralServerPort = FennoNo.SmartJobManager.Library.Settings.UniversalSettings.Settings.CentralServerPort.ToString();
            _settingsWindowController.Pin = FennoNo.SmartJobManager.Library.Settings.UniversalSettings.HasAuthenticationByPin;
            _settingsWindowController.UsernamePwd = FennoNo.SmartJobManager.Library.Settings.UniversalSettings.HasAuthenticationByUserAndPassword;
            _settingsWindowController.IdCard = FennoNo.SmartJobManager.Library.Settings.UniversalSettings.HasAuthenticationByCard;
            _settingsWindowController.RememberMe = FennoNo.SmartJobManager.Library.Settings.UniversalSettings.RememberMeOption;
            _settingsWindowController.FallbackMode = FennoNo.SmartJobManager.Library.Settings.UniversalSettings.Settings.FallbackMode;
            _settingsWindowController.ClientSpooling = FennoNo.SmartJobManager.Library.Settings.UniversalSettings.Settings.ClientSpooling;
            _settingsWindowController.JobParser = FennoNo.SmartJobManager.Library.Settings.UniversalSettings.Settings.JobParser;
            _settingsWindowController.ClientSpoolingStorageSize = FennoNo.SmartJobManager.Library.Settings.UniversalSettings.Settings.ClientSpoolingMaxJobStorageFolderSize.ToString();
            _settingsWindowController.ClientSpoolingExpirationJobsTimeout = FennoNo.SmartJobManager.Library.Settings.UniversalSettings.Settings.ClientSpoolingJobExpirationInterval.ToString();
            _settingsWindowController.FallbackPrinting = FennoNo.SmartJobManager.Library.Settings.UniversalSettings.Settings.FallbackPrinting;
            _settingsWindowController.FallbackPrintingProtocol = FennoNo.SmartJobManager.Library.Settings.UniversalSettings.Settings.FallbackPrintingProtocol;
            _settingsWindowController.FallbackDefaultPrinterAddress = FennoNo.SmartJobManager.Library.Settings.UniversalSettings.Settings.FallbackPrinterAddress;
            _settingsWindowController.AccountingByVelrenia = FennoNo.SmartJobManager.Library.Settings.UniversalSettings.Settings.FallbackAccounting;
            _settingsWindowController.FallbackPrintingPort = FennoNo.SmartJobManager.Library.Settings.UniversalSettings.Settings.FallbackPrintingPort.ToString();
            _settingsWindowController.FallbackPrintingQueue = FennoNo.SmartJobManager.Library.Settings.UniversalSettings.Settings.FallbackPrintingQueue;
            _settingsWindowController.LocalPrintMonitoring = FennoNo.SmartJobManager.Library.Settings.UniversalSettings.Settings.LocalPrintMonitoring;
            _settingsWindowController.LocalPrintMonitoringPorts = FennoNo.SmartJobManager.Library.Settings.UniversalSettings.Settings.LocalPrintMonitoringPorts;
            _settingsWindowController.LpmAccountingMode = FennoNo.SmartJobManager.Library.Settings.UniversalSettings.Settings.LpmAccountingMode;
            _settingsWindowController.IdleTimeout = FennoNo.SmartJobManager.Library.Settings.UniversalSettings.IdleClientTime.ToString();
            _settingsWindowController.DeletePendingJobs = FennoNo.SmartJobManager.Library.Settings.UniversalSettings.Settings.EnabledDeletePendingJobs;
            _settingsWindowController.PrintServerLprPort = FennoNo.SmartJobManager.Library.Settings.UniversalSettings.Settings.PrintServerLprPort.ToString();
            _settingsWindowController.ConnectAfterStart = FennoNo.SmartJobManager.Library.Settings.UniversalSettings.Settings.ConnectAfterStart;
            _settingsWindowController.SecurePrinting = FennoNo.SmartJobManager.Library.Settings.UniversalSettings.Settings.SecurePrinting;
        }

        /// <summary>
        /// Passes the help key, the culture name such as "en-US", and the project version reduced
        /// to "major.minor", so a version 3.2.1 gives "3.2". Failures are only logged and never
        /// shown to the user.
        /// </summary>
        private void OpenSettingHelp()
        {
            try
            {
                Mac.Control.OnlineHelpExtension.ShowOnlineHelp("velrenia.mac.settings", CultureInfo.CurrentCulture.Name, string.Format("{0}.{1}", FennoNo.SmartJobManager.Library.Settings.UniversalSettings.ProjectVersion.Major, FennoNo.SmartJobManager.Library.Settings.UniversalSettings.ProjectVersion.Minor));
            }
            catch (Exception ex) 
            {
                _log.Error("Error while opening the web browser.", ex, false);
            }
        }

        /// <summary>
        /// Checks only the fields of the selected server source. Fixed needs an address and port,
        /// CentralServer needs the central address and port, and CsvFile needs an existing file
        /// path. Any other source type passes. Ports are only checked for being non-empty here, so
        /// a non-numeric port passes and later fails parsing in SaveClicked. Validation stops at
        /// the first problem, which shows a sheet and returns false.
        /// </summary>
        private bool ValidateSettings() 
        {
            switch (_settingsWindowController.ServerSourceType)
            {
                case VELRENIA.Common.Settings.ServerSourceType.Fixed:
                    if (!ValidateFixedServerSettings())
                    {
                        return false;
                    }
                    break;
                case VELRENIA.Common.Settings.ServerSourceType.CentralServer:
                    if (!ValidateCentralServerSettings())
                    {
                        return false;
                    }
                    break;
                case VELRENIA.Common.Settings.ServerSourceType.CsvFile:
                    if (String.IsNullOrEmpty(_settingsWindowController.CsvFile) || !File.Exists(_settingsWindowController.CsvFile))
                    {
                        new NSAlert()
                        {
                            MessageText = "Csv file does not exist.",
                            AlertStyle = NSAlertStyle.Warning
                        }.RunSheetModal(this);
                        return false;
                    }
                    break;
            }

            if (_settingsWindowController.SecurePrinting)
            {
                // The LPR port must parse to a non-zero integer: "", "abc" and "0" are rejected,
                // "515" is accepted. Unparsable text also gives lprPort 0, so both cases share one
                // alert.
                if (!int.TryParse(_settingsWindowController.PrintServerLprPort, out int lprPort) || lprPort == 0)
                {
                    new NSAlert()
                    {
                        MessageText = "LPR Port can not be empty or set to zero.",
                        AlertStyle = NSAlertStyle.Warning
                    }.RunSheetModal(this);
                    return false;
                }
            }

            return true;
        }

        private bool ValidateFixedServerSettings() 
        {
            if (String.IsNullOrEmpty(_settingsWindowController.ServerAddress) || String.IsNullOrEmpty(_settingsWindowController.ServerPort))
            {
                new NSAlert()
                {
                    MessageText = "Server address or port is not filled.",
                    AlertStyle = NSAlertStyle.Warning
                }.RunSheetModal(this);
                return false;
            }
            return true;
        }

        private bool ValidateCentralServerSettings()
        {
            if (String.IsNullOrEmpty(_settingsWindowController.CentralServerAddress) || String.IsNullOrEmpty(_settingsWindowController.CentralServerPort))
            {
                new NSAlert()
                {
                    MessageText = "Server address or port is not filled.",
                    AlertStyle = NSAlertStyle.Warning
                }.RunSheetModal(this);
                return false;
            }
            return true;
        }

        #endregion

        #region Action from UI's controls

        /// <summary>
        /// Casts the selected index straight to AuthenticationModes. The order of the combo box
        /// items must match the enum's values.
        /// </summary>
        [Action("AuthMethodCombo:")]
        private void AuthMethodCombo(NSComboBox sender)
        {
            _settingsWindowController.AuthenticationMode = (FennoNo.SmartJobManager.Library.Settings.UniversalSettings.AuthenticationModes)Convert.ToInt32(sender.SelectedIndex);
        }

        /// <summary>
        /// Closes without saving. Edits stay on the controller until the next showing, where
        /// RefreshSettings overwrites them.
        /// </summary>
        [Action("CancelClicked:")]
        private void CancelClicked(NSButton sender)
        {
            PerformClose(sender);
        }

        [Action("HelpClicked:")]
        private void HelpClicked(NSObject sender)
        {
            OpenSettingHelp();
        }
        /// <summary>
        /// Builds a new settings object instead of editing the current one. Any field not assigned
        /// here keeps whatever default the new object has.
        /// </summary>
        [Action("SaveClicked:")]
        private void SaveClicked(NSButton sender)
        {
            // change button state to pressed, when user clicked this item
            sender.State = NSCellStateValue.On;

            if (!ValidateSettings()) 
            {
                return;
            }
            
            try
            {
                Library.Settings.UniversalSettings chosenSettings = new Library.Settings.UniversalSettings();
                chosenSettings.SetupFennoNoAddress = _settingsWindowController.ServerAddress;
                chosenSettings.SetupPort = Convert.ToInt32(_settingsWindowController.ServerPort);
                chosenSettings.RememberMe = _settingsWindowController.RememberMe;
                chosenSettings.ValidateCertificate = _settingsWindowController.ValidateCertificate;
                // Login types are joined in the fixed order p, u, c. For example, PIN and ID card
                // on with user name and password off gives "pc", and none selected gives an empty
                // string.
                chosenSettings.SetupLoginType = _settingsWindowController.Pin ? "p" : String.Empty;
                chosenSettings.SetupLoginType += _settingsWindowController.UsernamePwd ? "u" : String.Empty;
                chosenSettings.SetupLoginType += _settingsWindowController.IdCard ? "c" : String.Empty;
                chosenSettings.ClientSpooling = _settingsWindowController.ClientSpooling;
                chosenSettings.JobParser = _settingsWindowController.JobParser;
                // An empty numeric field leaves the new object's default untouched. Text that is
                // not a number makes int.Parse throw, which ends in the catch alert.
                if (!String.IsNullOrEmpty(_settingsWindowController.ClientSpoolingStorageSize))
                {
                    chosenSettings.ClientSpoolingMaxJobStorageFolderSize = int.Parse(_settingsWindowController.ClientSpoolingStorageSize);
                }
                if (!String.IsNullOrEmpty(_settingsWindowController.ClientSpoolingExpirationJobsTimeout))
                {
                    chosenSettings.ClientSpoolingJobExpirationInterval = int.Parse(_settingsWindowController.ClientSpoolingExpirationJobsTimeout);
                }
                // Fallback printing is saved as on only when it is checked and the fallback
                // section is enabled.
                chosenSettings.FallbackPrinting = _settingsWindowController.FallbackPrinting && (!_settingsWindowController.FallbackSectionDisabled);

                chosenSettings.FallbackMode = _settingsWindowController.FallbackMode;
                chosenSettings.FallbackPrinterAddress = _settingsWindowController.FallbackDefaultPrinterAddress;
                chosenSettings.FallbackAccounting = _settingsWindowController.AccountingByVelrenia;
                chosenSettings.FallbackPrintingProtocol = _settingsWindowController.FallbackPrintingProtocol;
                // The last fallback printer is not edited in this dialog. It is copied from the
                // current settings so saving keeps it.
                chosenSettings.FallbackLastPrinterUsed = UniversalSettings.Settings.FallbackLastPrinterUsed;
                chosenSettings.FallbackAccountingMode = _settingsWindowController.FbAccountingMode;
                if (!String.IsNullOrEmpty(_settingsWindowController.FallbackPrintingPort))
                {
                    chosenSettings.FallbackPrintingPort = int.Parse(_settingsWindowController.FallbackPrintingPort);
                }
                chosenSettings.FallbackPrintingQueue = _settingsWindowController.FallbackPrintingQueue;
                chosenSettings.SetupAuthenticationType = (int)_settingsWindowController.AuthenticationMode;
                chosenSettings.AlterServerCsvFile = _settingsWindowController.CsvFile;
                // Parsed without an empty check, so an empty idle timeout throws here and shows
                // the error alert instead of saving.
                chosenSettings.IdleClientTimeChecker = int.Parse(_settingsWindowController.IdleTimeout);
                chosenSettings.EnabledDeletePendingJobs = _settingsWindowController.DeletePendingJobs;
                chosenSettings.LocalPrintMonitoring = _settingsWindowController.LocalPrintMonitoring;
                chosenSettings.LocalPrintMonitoringPorts = _settingsWindowController.LocalPrintMonitoringPorts;
                chosenSettings.LpmAccountingMode = _settingsWindowController.LpmAccountingMode;
                chosenSettings.CentralServerAddress = _settingsWindowController.CentralServerAddress;
                chosenSettings.ConnectAfterStart = _settingsWindowController.ConnectAfterStart;
                chosenSettings.SecurePrinting = _settingsWindowController.SecurePrinting;
                if (!string.IsNullOrEmpty(_settingsWindowController.CentralServerPort))
                {
                    chosenSettings.CentralServerPort = int.Parse(_settingsWindowController.CentralServerPort);
                }
                chosenSettings.ServerSourceType = _settingsWindowController.ServerSourceType;
                if (!string.IsNullOrEmpty(_settingsWindowController.PrintServerLprPort))
                {
                    chosenSettings.PrintServerLprPort = int.Parse(_settingsWindowController.PrintServerLprPort);
                }
                // If StoreSettingsForMac returns false, an informational alert with the translated
                // admin error is shown and the window stays open with the entered values.
                if (UniversalSettings.StoreSettingsForMac(chosenSettings))
                {
                    PerformClose(sender);
                }
                else
                {
                    new NSAlert()
                    {
                        AlertStyle = NSAlertStyle.Informational,
                        InformativeText = "SaveSettingsAdminError".Translate(),
                        MessageText = "InfoSavingSettingsTitle".Translate()
                    }.RunSheetModal(this);
                }
            }
            catch (Exception ex)
            {
                // Any parse or store exception shows a critical alert with the exception message
                // appended, and the window stays open.
                new NSAlert()
                {
                    AlertStyle = NSAlertStyle.Critical,
                    InformativeText = "ErrorWhileSavingSettings".Translate() + ":" + ex.Message,
                    MessageText = "ErrorWhileSavingSettingsTitle".Translate()
                }.RunSheetModal(this);
            }
        }

        /// <summary>
        /// Uses the same validation as saving. A port that does not parse is sent to the tester as
        /// 0. Test returns its status directly, so the alert is built only after the test call has
        /// finished.
        /// </summary>
        [Action("TestConnectionClicked:")]
        private void TestConnectionClicked(NSButton sender)
        {
            if (!ValidateSettings()) 
            {
                return;
            }

            var test = ((SettingsWindowController)this.WindowController).ServerConnectionTester.Test(
                _settingsWindowController.ServerSourceType,
                _settingsWindowController.ServerAddress, 
                int.TryParse(_settingsWindowController.ServerPort, out int serverPort) ? serverPort : 0,
                _settingsWindowController.CentralServerAddress, 
                int.TryParse(_settingsWindowController.CentralServerPort, out int centralServerPort) ? centralServerPort : 0, 
                _settingsWindowController.CsvFile, 
                _settingsWindowController.ValidateCertificate);

            // Warning style is the default, and only Ok switches it to Informational. A status not
            // listed in the switch leaves the alert without any text.
            var alert = new NSAlert();
            alert.AlertStyle = NSAlertStyle.Warning;
            switch (test)
            {
                case VELRENIA.Common.InterprocessMessages.TestConnectionResponse.Status.Ok:
                    alert.AlertStyle = NSAlertStyle.Informational;
                    alert.MessageText = SessionManager.LanguageController.GetTranslation("TestConnectionSuccessful");
                    break;
                case VELRENIA.Common.InterprocessMessages.TestConnectionResponse.Status.CertificateError:
                    alert.MessageText = SessionManager.LanguageController.GetTranslation("TestConnectionFailed");
                    alert.InformativeText = SessionManager.LanguageController.GetTranslation("TestConnectionCertValidationFailed");
                    break;
                case VELRENIA.Common.InterprocessMessages.TestConnectionResponse.Status.PrintServerUnavailable:
                    alert.MessageText = SessionManager.LanguageController.GetTranslation("TestConnectionFailed");
                    alert.InformativeText = SessionManager.LanguageController.GetTranslation("TestConnectionPrintServerUnavailable");
                    break;
                case VELRENIA.Common.InterprocessMessages.TestConnectionResponse.Status.CentralServerUnavailable:
                    alert.MessageText = SessionManager.LanguageController.GetTranslation("TestConnectionFailed");
                    alert.InformativeText = SessionManager.LanguageController.GetTranslation("TestConnectionCentralServerUnavailable");
                    break;
                case VELRENIA.Common.InterprocessMessages.TestConnectionResponse.Status.NoMatchFound:
                    alert.MessageText = SessionManager.LanguageController.GetTranslation("TestConnectionFailed");
                    alert.InformativeText = SessionManager.LanguageController.GetTranslation("TestConnectionNoMatchingIp");
                    break;
                case VELRENIA.Common.InterprocessMessages.TestConnectionResponse.Status.ConnectionTimeout:
                    alert.MessageText = SessionManager.LanguageController.GetTranslation("TestConnectionFailed");
                    alert.InformativeText = SessionManager.LanguageController.GetTranslation("TestConnectionTimeout");
                    break;
                case VELRENIA.Common.InterprocessMessages.TestConnectionResponse.Status.Unknown:
                    alert.MessageText = SessionManager.LanguageController.GetTranslation("TestConnectionFailed");
                    alert.InformativeText = SessionManager.LanguageController.GetTranslation("TestConnectionUnknown");
                    break;
                case VELRENIA.Common.InterprocessMessages.TestConnectionResponse.Status.AccessDeniedToCsv:
                    alert.MessageText = SessionManager.LanguageController.GetTranslation("TestConnectionFailed");
                    alert.InformativeText = SessionManager.LanguageController.GetTranslation("TestConnectionCsvAccessDenied");
                    break;
            }

            // The alert is shown from a Task that sends it back to the main thread. The sheet
            // therefore appears on a later turn of the main loop, after this action handler has
            // returned.
            System.Threading.Tasks.Task.Run(() =>
            {
                InvokeOnMainThread(() =>
                {
                    alert.RunSheetModal(this);
                });
            });
        }
        #endregion
    }
}
