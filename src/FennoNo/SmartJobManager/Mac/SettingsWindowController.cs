/*
 * Backs the settings window through Cocoa key-value bindings. Each exported property reads and
 * writes either a member of a private UniversalSettings instance or a private field of the
 * controller, and each setter runs through Change so bound controls are notified before and after
 * the value moves. ClientSpooling also announces FallbackSectionDisabled, which is derived from
 * it, so controls bound to that key refresh with it. Ports, sizes and timeouts stay as strings in
 * this controller and are not written into the settings object here. The connection tester is
 * built on first use.
 */
using System;
using AppKit;
using Foundation;
using VELRENIA.Common.Fallback;
using VELRENIA.Common.Settings;
using FennoNo.SmartJobManager.Mac.Control;
using UniversalSettings = FennoNo.SmartJobManager.Library.Settings.UniversalSettings;

namespace FennoNoSmartJobManager.FennoNo.SmartJobManager.Mac
{
    /// <summary>
    /// Registers the class with the Objective-C runtime under this name, so a nib or storyboard can
    /// create it by that name.
    /// </summary>
    [Register("SettingsWindowController")]
    public class SettingsWindowController : NSWindowController
    {
        #region Private members

        // the values chosen in the window, kept in a settings object where a member corresponds
        private readonly UniversalSettings _settings = new UniversalSettings();
        /// <summary>
        /// Numeric entries are kept as raw text so the text fields can bind to strings; nothing
        /// here parses or range-checks them.
        /// </summary>
        private string _serverPort, _centralServerPort, _clientSpoolingStorageSize, _clientSpoolingExpirationJobsTimeout;
        private string _fallbackPrintingPort, _idleTimeout, _printServerLprPort;
        /// <summary>
        /// Three separate sign-in flags, independent of AuthenticationMode, which is stored as an
        /// int in SetupAuthenticationType.
        /// </summary>
        private bool _pin, _usernamePwd, _idCard;
        private ServerConnectionTester _serverConnectionTester;

        #endregion

        #region Constructors

        /// <summary>
        /// Called by the runtime when it wraps an existing native instance.
        /// </summary>
        public SettingsWindowController(IntPtr handle) : base(handle)
        {
        }

        /// <summary>
        /// Called when the controller is unarchived from a nib.
        /// </summary>
        [Export("initWithCoder:")]
        public SettingsWindowController(NSCoder coder) : base(coder)
        {
        }

        /// <summary>
        /// Creates the controller and its window from the nib named SettingsWindow.
        /// </summary>
        public SettingsWindowController() : base("SettingsWindow")
        {
        }

        #endregion

        #region Properties - bindings

        /// <summary>
        /// Built on first access with the IPC client held by UniversalSettings and reused after
        /// that; the field stays null until then.
        /// </summary>
        public ServerConnectionTester ServerConnectionTester => _serverConnectionTester ?? (_serverConnectionTester = new ServerConnectionTester(UniversalSettings.IpcMessageManagerClient));

        /// <summary>
        /// The name given to Export must equal the key passed to Change. If they differ, bound
        /// controls are told about a key they don't observe and keep showing the old value.
        /// </summary>
        [Export("ServerSourceType")]
        public ServerSourceType ServerSourceType { get => _settings.ServerSourceType; set => Change("ServerSourceType", () => _settings.ServerSourceType = value); }

        /// <summary>
        /// The enum is stored as an int and the getter casts it back, so a stored int with no
        /// matching member reads as an unnamed enum value.
        /// </summary>
        [Export("AuthenticationMode")]
        public UniversalSettings.AuthenticationModes AuthenticationMode { get => (UniversalSettings.AuthenticationModes)_settings.SetupAuthenticationType; set => Change("AuthenticationMode", () => _settings.SetupAuthenticationType = (int)value); }

        /// <summary>
        /// An exported key need not match the settings member behind it, here CsvFile over
        /// AlterServerCsvFile; bindings in the nib use the exported name.
        /// </summary>
        [Export("CsvFile")]
        public string CsvFile { get => _settings.AlterServerCsvFile; set => Change("CsvFile", () => _settings.AlterServerCsvFile = value); }

        [Export("ServerAddress")]
        public string ServerAddress { get => _settings.SetupFennoNoAddress; set => Change("ServerAddress", () => _settings.SetupFennoNoAddress = value); }

        /// <summary>
        /// Unlike ServerAddress, the port lives in a private string field, not in _settings.
        /// </summary>
        [Export("ServerPort")]
        public string ServerPort { get => _serverPort; set => Change("ServerPort", () => _serverPort = value); }

        [Export("ValidateCertificate")]
        public bool ValidateCertificate { get => _settings.ValidateCertificate; set => Change("ValidateCertificate", () => _settings.ValidateCertificate = value); }

        [Export("CentralServerAddress")]
        public string CentralServerAddress { get => _settings.CentralServerAddress; set => Change("CentralServerAddress", () => _settings.CentralServerAddress = value); }

        [Export("CentralServerPort")]
        public string CentralServerPort { get => _centralServerPort; set => Change("CentralServerPort", () => _centralServerPort = value); }

        [Export("Pin")]
        public bool Pin { get => _pin; set => Change("Pin", () => _pin = value); }

        [Export("UsernamePwd")]
        public bool UsernamePwd { get => _usernamePwd; set => Change("UsernamePwd", () => _usernamePwd = value); }

        [Export("IdCard")]
        public bool IdCard { get => _idCard; set => Change("IdCard", () => _idCard = value); }

        [Export("RememberMe")]
        public bool RememberMe { get => _settings.RememberMe; set => Change("RememberMe", () => _settings.RememberMe = value); }

        [Export("FallbackMode")]
        public FallbackMode FallbackMode { get => _settings.FallbackMode; set => Change("FallbackMode", () => _settings.FallbackMode = value); }

        // fallback printing prints the job the client spooled, so its section is disabled without client spooling
        [Export("ClientSpooling")]
        public bool ClientSpooling { get => _settings.ClientSpooling; set => Change("ClientSpooling", () => _settings.ClientSpooling = value, "FallbackSectionDisabled"); }

        /// <summary>
        /// Read-only and derived, so it has no Change call of its own; ClientSpooling's setter
        /// sends its notifications. For example, setting ClientSpooling to false makes this true,
        /// which disables the fallback section.
        /// </summary>
        [Export("FallbackSectionDisabled")]
        public bool FallbackSectionDisabled => !ClientSpooling;

        [Export("JobParser")]
        public bool JobParser { get => _settings.JobParser; set => Change("JobParser", () => _settings.JobParser = value); }

        [Export("ClientSpoolingStorageSize")]
        public string ClientSpoolingStorageSize { get => _clientSpoolingStorageSize; set => Change("ClientSpoolingStorageSize", () => _clientSpoolingStorageSize = value); }

        [Export("ClientSpoolingExpirationJobsTimeout")]
        public string ClientSpoolingExpirationJobsTimeout { get => _clientSpoolingExpirationJobsTimeout; set => Change("ClientSpoolingExpirationJobsTimeout", () => _clientSpoolingExpirationJobsTimeout = value); }

        [Export("FallbackPrinting")]
        public bool FallbackPrinting { get => _settings.FallbackPrinting; set => Change("FallbackPrinting", () => _settings.FallbackPrinting = value); }

        [Export("FallbackPrintingProtocol")]
        public string FallbackPrintingProtocol { get => _settings.FallbackPrintingProtocol; set => Change("FallbackPrintingProtocol", () => _settings.FallbackPrintingProtocol = value); }

        [Export("FallbackDefaultPrinterAddress")]
        public string FallbackDefaultPrinterAddress { get => _settings.FallbackPrinterAddress; set => Change("FallbackDefaultPrinterAddress", () => _settings.FallbackPrinterAddress = value); }

        [Export("AccountingByVelrenia")]
        public bool AccountingByVelrenia { get => _settings.FallbackAccounting; set => Change("AccountingByVelrenia", () => _settings.FallbackAccounting = value); }

        [Export("FbAccountingMode")]
        public AccountingMode FbAccountingMode { get => _settings.FallbackAccountingMode; set => Change("FbAccountingMode", () => _settings.FallbackAccountingMode = value); }

        [Export("FallbackPrintingPort")]
        public string FallbackPrintingPort { get => _fallbackPrintingPort; set => Change("FallbackPrintingPort", () => _fallbackPrintingPort = value); }

        [Export("FallbackPrintingQueue")]
        public string FallbackPrintingQueue { get => _settings.FallbackPrintingQueue; set => Change("FallbackPrintingQueue", () => _settings.FallbackPrintingQueue = value); }

        [Export("LocalPrintMonitoring")]
        public bool LocalPrintMonitoring { get => _settings.LocalPrintMonitoring; set => Change("LocalPrintMonitoring", () => _settings.LocalPrintMonitoring = value); }

        [Export("LocalPrintMonitoringPorts")]
        public string LocalPrintMonitoringPorts { get => _settings.LocalPrintMonitoringPorts; set => Change("LocalPrintMonitoringPorts", () => _settings.LocalPrintMonitoringPorts = value); }

        [Export("LpmAccountingMode")]
        public AccountingMode LpmAccountingMode { get => _settings.LpmAccountingMode; set => Change("LpmAccountingMode", () => _settings.LpmAccountingMode = value); }

        [Export("IdleTimeout")]
        public string IdleTimeout { get => _idleTimeout; set => Change("IdleTimeout", () => _idleTimeout = value); }

        [Export("DeletePendingJobs")]
        public bool DeletePendingJobs { get => _settings.EnabledDeletePendingJobs; set => Change("DeletePendingJobs", () => _settings.EnabledDeletePendingJobs = value); }

        [Export("PrintServerLprPort")]
        public string PrintServerLprPort { get => _printServerLprPort; set => Change("PrintServerLprPort", () => _printServerLprPort = value); }

        [Export("ConnectAfterStart")]
        public bool ConnectAfterStart { get => _settings.ConnectAfterStart; set => Change("ConnectAfterStart", () => _settings.ConnectAfterStart = value); }

        [Export("SecurePrinting")]
        public bool SecurePrinting { get => _settings.SecurePrinting; set => Change("SecurePrinting", () => _settings.SecurePrinting = value); }

        #endregion

        /// <summary>
        /// Wraps one property write in key-value notifications. Observers get WillChangeValue while
        /// the old value is still in place and DidChangeValue after change() has run, which is when
        /// bound controls re-read it. With a dependent key, both keys are opened before the write
        /// and closed after it, so both refresh from a single write.
        /// </summary>
        private void Change(string key, Action change, string dependentKey = null)
        {
            WillChangeValue(key);
            if (dependentKey != null)
                WillChangeValue(dependentKey);
            // The write must sit between the Will and Did calls; outside them, observers would
            // miss or misreport the change.
            change();
            DidChangeValue(key);
            if (dependentKey != null)
                DidChangeValue(dependentKey);
        }
    }
}
