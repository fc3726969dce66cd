/*
 * Holds the client's connection and login configuration as one lazily loaded static instance and
 * exposes it through static properties. On macOS the values come from a property list, where a
 * global preferences file is used ahead of a per-user one. On Windows, machine-wide registry
 * values form the base and per-user values override them. The API key and secret live in a
 * separate encrypted file on each platform, and saved login credentials come from a per-user JSON
 * file on macOS or a Login registry subkey on Windows. StoreSettingsForMac writes the user file,
 * reloads, rebuilds the API caller and reconnects the session, so new values appear only after
 * that sequence.
 */
using System;
using System.IO;
using Foundation;
using log4net;
using log4net.Appender;
using Microsoft.Win32;
using FennoNo.SmartJobManager.Library.ApiCaller;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Library.Session;
using Newtonsoft.Json;
using PListNet;
using PListNet.Nodes;

namespace FennoNo.SmartJobManager.Library
{
    /// <summary>
    /// Instance properties hold raw stored values, mostly integers used as flags. The static
    /// properties are read-only views over the cached instance and resolve null to false, 0 or
    /// null.
    /// </summary>
    public class UniversalSettings
    {
        public const string RegistryFolderName = "Smart Print Services";
        private static readonly ILog log = LogManager.GetLogger(typeof(UniversalSettings));
        private static readonly string SettingsPreferencesFile =  Path.Combine("/Library/Preferences/", "cz.fennono.velrenia.settings.plist");
        private static readonly string SettingsUserFile =  Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library/Preferences/cz.fennono.velrenia.settings.plist");
        /// <summary>
        /// Evaluated once at type initialisation: the first local user directory, then "Shared",
        /// then the branding folder.
        /// </summary>
        public static string CustomLogoFilePath = Path.Combine(Path.Combine(NSSearchPath.GetDirectories(NSSearchPathDirectory.UserDirectory, NSSearchPathDomain.Local)[0], "Shared"), Constants.Branding, "custom_logo.jpg");
        public static string CustomLogoInfoFilePath = Path.Combine(Path.Combine(NSSearchPath.GetDirectories(NSSearchPathDirectory.UserDirectory, NSSearchPathDomain.Local)[0], "Shared"), Constants.Branding, "custom_logo.info");
        /// <summary>
        /// Passed to every encryption and decryption of stored credentials on both platforms. The
        /// same array must be used for writing and reading.
        /// </summary>
        public static readonly byte[] Entropy = { 0, 0, 0, 0, 0, 0 };
        public static readonly string LogFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library/logs/VELRENIA/DesktopClient.log");

        /// <summary>
        /// Null is what AuthenticationType reports when no settings could be loaded. MachineSession
        /// stops saved credentials from being read on macOS.
        /// </summary>
        public enum AuthenticationModes
        {
            UserList = 0,
            Authentication = 1,
            MachineSession = 2,
            Null = 3
        }

        public string SetupFennoNoAddress { get; set; }
        public int SetupPort { get; set; }
        /// <summary>
        /// Stored as an integer. The static views use Convert.ToBoolean, so any nonzero value means
        /// on.
        /// </summary>
        public int SetupSsl { get; set; }
        /// <summary>
        /// A string of mode letters checked by VerifyAuthenticationType: "p" for PIN, "u" for user
        /// and password, "c" for card. For example, "pc" enables PIN and card. LoadSettings sets
        /// "p" when the value is empty.
        /// </summary>
        public string SetupLoginType { get; set; }
        public int SetupAuthenticationType { get; set; }
        public int RememberMe { get; set; }
        public AuthInfo UserAuthInfo { get; set; }
        public int AlterServer { get; set; }
        public string AlterServerCsvFile { get; set; }
        public int IdleClientTimeChecker { get; set; }
        public int EnabledDeletePendingJobs { get; set; }
        public int AllowUnsecureCommunication { get; set;}
        /// <summary>
        /// When AlterServer is on, this overrides the configured address and port in FennoNoAddress
        /// and Port.
        /// </summary>
        [JsonIgnore] public static ServerInfo SelectedServerInfo { get; set; }
        [JsonIgnore] static UniversalSettings _loadedSettings;

        /// <summary>
        /// Loads on first use. A failed load leaves the field null, so every later access retries
        /// LoadSettings.
        /// </summary>
        [JsonIgnore] static UniversalSettings loadedSettings
        {
            get
            {
                if (_loadedSettings == null)
                {
                    LoadSettings();
                }

                return _loadedSettings;
            }
        }

        /// <summary>
        /// Platforms other than Mac and Windows load nothing. Every exception is logged and
        /// swallowed, so callers only see null-backed defaults.
        /// </summary>
        static void LoadSettings()
        {
            try
            {
                log.Info("Loading the settings.");

                switch (Constants.CurrentPlatform)
                {
                    case Constants.Platforms.Mac:
                        LoadSettingsForMac();
                        break;
                    case Constants.Platforms.Windows:
                        LoadSettingsForWindows();
                        break;
                }

                // The "p" default is applied here only. Settings replaced later through
                // HasUserAuthenticationInfo do not get it.
                if (_loadedSettings != null && string.IsNullOrEmpty(_loadedSettings.SetupLoginType))
                {
                    _loadedSettings.SetupLoginType = "p";
                }
            }
            catch(Exception ex)
            {
                log.Error("Error on load settings.", ex);
            }
        }

        static void LoadSettingsForWindows()
        {
            _loadedSettings = UniversalSettingsExtensions.LoadWindowsRegisterSettings();
            LoadApiKeyAndSecretForWindows();
        }
        
        /// <summary>
        /// Looks for the global file first, then the user file, and otherwise falls back to a bare
        /// file name resolved against the current directory. When no file opens, the exception ends
        /// the load before the key and credentials are read.
        /// </summary>
        static void LoadSettingsForMac()
        {
            var filePath = "cz.fennono.velrenia.settings.plist";
            if (HasGlobalSettings)
            {
                filePath = SettingsPreferencesFile;
            } 
            else if (HasUserSettingsAvailable)
            {
                filePath = SettingsUserFile;
            }

            using (var settingsFile = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                var settings = PList.Load(settingsFile) as DictionaryNode;
                if (settings != null)
                {
                    _loadedSettings = new UniversalSettings();
                    // Every key must exist with the expected node kind. A missing key or a
                    // different kind ends in an exception that aborts the rest of the load.
                    _loadedSettings.SetupFennoNoAddress = (((StringNode)settings["SetupFennoNoAddress"]).Value);
                    _loadedSettings.SetupPort = (int)((IntegerNode)settings["SetupPort"]).Value;
                    _loadedSettings.RememberMe = (int)((IntegerNode)settings["RememberMe"]).Value;
                    _loadedSettings.AlterServer = (int)((IntegerNode)settings["AlterServer"]).Value;
                    _loadedSettings.SetupSsl = (int)((IntegerNode)settings["SetupSsl"]).Value;
                    _loadedSettings.SetupLoginType = (((StringNode)settings["SetupLoginType"]).Value);
                    _loadedSettings.SetupAuthenticationType = (int)((IntegerNode)settings["SetupAuthenticationType"]).Value;
                    _loadedSettings.AlterServerCsvFile = (((StringNode)settings["AlterServerCsvFile"]).Value);
                    // The property list has no timeout entry, so the value is fixed at 300 here.
                    // EnabledDeletePendingJobs is not read on macOS and stays 0, which reads as
                    // off.
                    _loadedSettings.IdleClientTimeChecker = 300;
                }
            }

            // Must come after the settings are set, because LoadUserAuthInfoForMac checks the
            // loaded authentication type.
            LoadApiKeyAndSecretForMac();
            LoadUserAuthInfoForMac();
        }

        /// <summary>
        /// Disconnects the session, writes the user file, then reloads before rebuilding the API
        /// caller and reconnecting, so the new caller and session see the new values.
        /// FileMode.Create replaces any earlier file.
        /// </summary>
        public static void StoreSettingsForMac(UniversalSettings universalSettings)
        {
            SessionManager.Disconnect();

            using (var settingsFile = new FileStream(SettingsUserFile, FileMode.Create, FileAccess.Write))
            {
                var settings = new DictionaryNode();
                settings.Add("SetupFennoNoAddress", new StringNode(universalSettings.SetupFennoNoAddress));
                settings.Add("SetupPort", new IntegerNode(universalSettings.SetupPort));
                settings.Add("RememberMe", new IntegerNode(universalSettings.RememberMe));
                settings.Add("AlterServer", new IntegerNode(universalSettings.AlterServer));
                settings.Add("AlterServerCsvFile", new StringNode(universalSettings.AlterServerCsvFile));
                settings.Add("SetupSsl", new IntegerNode(universalSettings.SetupSsl));
                settings.Add("SetupLoginType", new StringNode(universalSettings.SetupLoginType));
                settings.Add("SetupAuthenticationType", new IntegerNode(universalSettings.SetupAuthenticationType));
                PList.Save(settings, settingsFile, PListFormat.Xml);
            }

            LoadSettings();
            ApiCallerAccessor.RefreshCaller();
            SessionManager.Connect();
        }

        public static bool HasGlobalSettings => File.Exists(SettingsPreferencesFile);

        public static bool HasUserSettingsAvailable => File.Exists(SettingsUserFile);

        /// <summary>
        /// Uses the selected server's address only when AlterServer is on and that server has an
        /// address. Returns null when nothing is loaded.
        /// </summary>
        public static string FennoNoAddress
        {
            get
            {
                if (AlterServerInfo && SelectedServerInfo?.ServerAddress != null)
                {
                    return SelectedServerInfo.ServerAddress;
                }
                return loadedSettings?.SetupFennoNoAddress;
            }
        }

        /// <summary>
        /// Example: with AlterServer on and a selected port of 0, the configured SetupPort is used.
        /// With nothing loaded, the result is 0.
        /// </summary>
        public static int Port
        {
            get
            {
                return AlterServerInfo && SelectedServerInfo != null && SelectedServerInfo.ServerPort != 0
                    ? SelectedServerInfo.ServerPort : loadedSettings?.SetupPort ?? 0;
            }
        }

        public static bool Ssl
        {
            // Convert.ToBoolean on a null boxed value returns false, so missing settings mean no
            // SSL.
            get { return Convert.ToBoolean(loadedSettings?.SetupSsl); }
        }

        /// <summary>
        /// Reading this does not trigger a load. It stays null until something touches the cached
        /// settings or UpdateApiKeyAndSecret runs.
        /// </summary>
        public static string ApiKey { get; private set; }

        public static string ApiSecret { get; private set; }

        public static bool AlterServerInfo
        {
            get { return Convert.ToBoolean(loadedSettings?.AlterServer); }
        }

        public static string AlterServerInfoCsvFile 
        { 
            get {  return loadedSettings?.AlterServerCsvFile; } 
        }
        public static int IdleClientTime
        {
            // A missing instance gives 0, because Convert.ToInt32 on null returns 0.
            get { return Convert.ToInt32(loadedSettings?.IdleClientTimeChecker); }
        }

        public static bool IsEnabledDeletePendingJob
        {
            get { return Convert.ToBoolean(loadedSettings?.EnabledDeletePendingJobs); }
        }

        public static AuthenticationModes AuthenticationType
        {
            get
            {
                // Cast without a range check, so a stored 5 gives an undefined enum value.
                return loadedSettings == null ? AuthenticationModes.Null : (AuthenticationModes)loadedSettings.SetupAuthenticationType;
            }
        }

        /// <summary>
        /// Each of these three is true only in Authentication mode and only when the login type
        /// contains the given letter.
        /// </summary>
        public static bool HasAuthenticationByPin => VerifyAuthenticationType("p");

        public static bool HasAuthenticationByUserAndPassword => VerifyAuthenticationType("u");

        public static bool HasAuthenticationByCard => VerifyAuthenticationType("c");

        public static bool RememberMeOption { get { return Convert.ToBoolean(loadedSettings?.RememberMe); } }

        /// <summary>
        /// Expects SetupLoginType to be non-null when the mode is Authentication.
        /// </summary>
        private static bool VerifyAuthenticationType(string typeToVerify)
        {
            return loadedSettings != null &&
                   loadedSettings.SetupAuthenticationType == (int)AuthenticationModes.Authentication && loadedSettings.SetupLoginType.Contains(typeToVerify);
        }

        /// <summary>
        /// The decrypted text has the form key:secret. Without a colon, values[1] throws, and any
        /// text after a second colon is dropped. A missing file leaves both values null.
        /// </summary>
        private static void LoadApiKeyAndSecretForWindows()
        {
            var appDataDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var filePath = Path.Combine(appDataDir, "SmartJobManager", "SmartJobManager.dat");
            if (File.Exists(filePath))
            {
                string text = CryptoExtensions.Decrypt(File.ReadAllText(filePath), Entropy);
                var values = text.Split(':');
                ApiKey = values[0];
                ApiSecret = values[1];
            }
        }

        /// <summary>
        /// Creates the credentials directory on every macOS load, and SaveApiKeyAndSecretForMac
        /// writes into that same directory. An older credentials file is moved into place when one
        /// exists. If both files exist, File.Move throws and the exception reaches LoadSettings.
        /// </summary>
        private static void MigrateApiKeyOld(string destFilePath)
        {
            var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var oldDataFilePath = Path.Combine(userProfile, "com.fennono.smart-job-manager.credentials.plist");

            var destDir = Path.GetDirectoryName(destFilePath);
            if (!Directory.Exists(destDir))
            {
                Directory.CreateDirectory(destDir);
            }

            if (File.Exists(oldDataFilePath))
            {
                File.Move(oldDataFilePath, destFilePath);
            }
        }

        private static void LoadApiKeyAndSecretForMac()
        {
            var filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library/VELRENIA/cz.fennono.velrenia.credentials.conf");

            MigrateApiKeyOld(filePath);

            if (File.Exists(filePath))
            {
                // Same key:secret format as on Windows, but encrypted with the AES helper.
                string text = AesCryptoExtensions.DecryptAes(File.ReadAllText(filePath), Entropy);
                var values = text.Split(':');
                ApiKey = values[0];
                ApiSecret = values[1];
            }
        }

        /// <summary>
        /// Skipped in MachineSession mode. The password and PIN are stored encrypted and decrypted
        /// here, while null fields stay null.
        /// </summary>
        private static void LoadUserAuthInfoForMac()
        {
            var filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "com.fennono.smart-job-manager.usersettings.plist");
            if (File.Exists(filePath))
            {

                if (_loadedSettings != null && _loadedSettings.SetupAuthenticationType != (int)AuthenticationModes.MachineSession)
                {
                    AuthInfo authInfo = JsonConvert.DeserializeObject<AuthInfo>(File.ReadAllText(filePath));
                    authInfo.Pwd = authInfo.Pwd == null ? null : AesCryptoExtensions.DecryptAes(authInfo.Pwd, Entropy);
                    authInfo.Pin = authInfo.Pin == null ? null : AesCryptoExtensions.DecryptAes(authInfo.Pin, Entropy);
                    _loadedSettings.UserAuthInfo = authInfo;
                }
            }
        }

        /// <summary>
        /// The getter has side effects. On Windows it replaces the whole cached instance from the
        /// registry without reloading the API key. On macOS it rereads only the credentials file.
        /// </summary>
        public static bool HasUserAuthenticationInfo
        {
            get
            {
                if (loadedSettings?.UserAuthInfo == null)
                {
                    if (Constants.CurrentPlatform == Constants.Platforms.Windows) 
                    {
                        _loadedSettings = UniversalSettingsExtensions.LoadWindowsRegisterSettings();
                    }
                    else
                    {
                        LoadUserAuthInfoForMac();
                    }
                }
                return loadedSettings?.UserAuthInfo != null;
            }
        }

        public static AuthInfo UserAuthenticationInfo
        {
            get
            {
                return loadedSettings?.UserAuthInfo;
            }
        }

        /// <summary>
        /// Acts only when remember-me is on and credentials exist; that check may reload them
        /// first. The stored copy is deleted before the in-memory copy is cleared.
        /// </summary>
        public static void ResetUserAuthInfoSettings()
        {
            if (RememberMeOption && HasUserAuthenticationInfo)
            {
                if (Constants.CurrentPlatform == Constants.Platforms.Windows)
                {
                    UniversalSettingsExtensions.DeleteUserWindowsSettings();
                }
                else
                {
                    var filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "com.fennono.smart-job-manager.usersettings.plist");
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }
                }
                _loadedSettings.UserAuthInfo = null;
            }
        }

        static Version _projectVersion;

        /// <summary>
        /// Built once from the bundle's short version and build number. For example, "2.1" and "45"
        /// give 2.1.45. A result with more than four parts makes the Version constructor throw.
        /// </summary>
        public static Version ProjectVersion
        {
            get
            {
                if (_projectVersion == null)
                {
                    var version = NSBundle.MainBundle.ObjectForInfoDictionary("CFBundleShortVersionString").ToString();
                    var buildNumber = NSBundle.MainBundle.ObjectForInfoDictionary("CFBundleVersion").ToString();
                    _projectVersion = new Version(version + "." + buildNumber);
                }
                return _projectVersion;
            }
        }

        /// <summary>
        /// Updates memory first, then persists it with the platform's encryption.
        /// </summary>
        public static void UpdateApiKeyAndSecret(string apiKey, string apiSecret)
        {
            ApiKey = apiKey;
            ApiSecret = apiSecret;

            if (Constants.CurrentPlatform == Constants.Platforms.Windows)
            {
                SaveApiKeyAndSecretForWindows();
            }
            else
            {
                SaveApiKeyAndSecretForMac();
            }
        }

        private static void SaveApiKeyAndSecretForWindows()
        {
            var appDataDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var dir = Path.Combine(appDataDir, "SmartJobManager");
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            var filePath = Path.Combine(dir, "SmartJobManager.dat");

            // Same key:secret layout that LoadApiKeyAndSecretForWindows splits. The existing file
            // is overwritten.
            var text = ApiKey + ":" + ApiSecret;
            var value = CryptoExtensions.Encrypt(text, Entropy);
            File.WriteAllText(filePath, value);
        }

        private static void SaveApiKeyAndSecretForMac()
        {
            var filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library/VELRENIA/cz.fennono.velrenia.credentials.conf");
            var text = ApiKey + ":" + ApiSecret;
            var value = AesCryptoExtensions.EncryptAes(text, Entropy);
            File.WriteAllText(filePath, value);
        }

        public static bool IsUnsecureCommunicationAllowed()
        {
            return !Ssl;
        }

        public static bool IsSpsLpmEnabled()
        {
            return false;
        }

        public static bool IsAppendDomainEnabled()
        {
            return false;
        }

        public static string GetEnvironmentUser()
        {
            return Environment.UserName;
        }
    }

    /// <summary>
    /// Registry value names: AlterServerCsvFile maps to "AlterServerTableInfo" and IdleClientTime
    /// maps to "InactivityTimeout", so the stored names differ from the property names.
    /// </summary>
    public static class UniversalSettingsExtensions
    {
        const string ServerAddress = "ServerAddress";
        const string ServerPort = "ServerPort";
        const string ServerSSL = "ServerSSL";
        const string AuthenticationType = "AuthenticationType";
        const string LoginType = "LoginType";
        const string RememberMe = "RememberMe";
        const string AlterServer = "AlterServer";
        const string AlterServerCsvFile = "AlterServerTableInfo";
        const string EnabledDeletePendingJobs = "EnabledDeletePendingJobs";
        const string IdleClientTime = "InactivityTimeout";

        /// <summary>
        /// Set on the first LoadWindowsRegisterSettings call, so only that call logs which registry
        /// keys were found.
        /// </summary>
        static bool _logFirstApproach;
        static readonly object _logLocker = new object();
        static ILog _log;
        static ILog Logger
        {
            get
            {
                lock(_logLocker)
                {
                    if (_log == null)
                    {
                        _log = LogManager.GetLogger(typeof(UniversalSettingsExtensions));
                    }
                    return _log;
                }
            }
        }

        public static void DeleteUserWindowsSettings()
        {
            var log = Logger;
            log.Debug("Deleting user settings on the registry");
            try
            {
                using RegistryKey settReg = GetSettings(Registry.CurrentUser);
                // GetSettings opens the key read-only. Reopening it through an empty subkey path
                // gives the writable handle that DeleteSubKeyTree needs. A missing Login subkey is
                // not an error.
                using (RegistryKey profileReg = settReg?.OpenSubKey("", true)) 
                {
                    profileReg?.DeleteSubKeyTree("Login", false);
                }
            }
            catch(Exception ex)
            {
                log.Error(ex);
            }
        }

        public static void StoreUserWindowsRegisterSettings(AuthInfo info)
        {
            var log = Logger;
            var bitVersion = Environment.Is64BitOperatingSystem ? "64bit" : "32bit";
            log.Debug("Updating user settings on the registry");
            log.Debug($"operation system version: {bitVersion}");
            try
            {
                using var settReg = GetSettings(Registry.CurrentUser);
                // CreateSubKey opens the Login key when it already exists. Null fields are written
                // as empty strings.
                using (RegistryKey profileReg = Registry.CurrentUser?.CreateSubKey(@"Software\" + Constants.Branding + @"\Smart Print Services\Settings\Login",  RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    profileReg.SetValue("username", info.User ?? string.Empty);
                    profileReg.SetValue("pwd", info.Pwd ?? string.Empty);
                    profileReg.SetValue("pin", info.Pin ?? string.Empty);
                    profileReg.SetValue("card", info.Card ?? string.Empty);
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }

        /// <summary>
        /// HKLM must supply the base. If it lacks the settings key or its Other subkey, the result
        /// is null. HKCU values are then laid over the base. Any exception is logged and null is
        /// returned.
        /// </summary>
        public static UniversalSettings LoadWindowsRegisterSettings()
        {
            UniversalSettings us = null;
            var log = Logger;
            var allowLog = !_logFirstApproach;

            if (!_logFirstApproach)
            {
                _logFirstApproach = true;
            }

            var bitVersion = Environment.Is64BitOperatingSystem ? "64bit" : "32bit";
             
            log.Debug($"operation system version: {bitVersion}");

            try
            {
                var hklm = Registry.LocalMachine;
                var hkcu = Registry.CurrentUser;

                LogIfTrue("hklm", hklm, allowLog);
                LogIfTrue("hkcu", hkcu, allowLog);

                using (RegistryKey settRegCUser = GetSettings(hkcu))
                {
                    using (RegistryKey settRegLocalMachine = GetSettings(hklm))
                    {
                        LogIfTrue("currentUser", settRegCUser, allowLog);
                        LogIfTrue("localMachine", settRegLocalMachine, allowLog);

                        UniversalSettings baseSettings = settRegLocalMachine.ToUniversalSettings();
                        if(baseSettings == null)
                        {
                            return null;
                        }

                        // settRegCUser may be null. Overlap then changes nothing, because every
                        // read in it goes through null-conditional calls.
                        us = baseSettings.Overlap(settRegCUser);
                    }
                }
            }

            catch (Exception ex)
            {
                log.Error("Error on load settings.", ex);
            }

            return us;
        }

        static void LogIfTrue(string message, RegistryKey key, bool allowLog)
        {
            if (allowLog)
            {
                var status = GetIsNullString(key);
                Logger.Debug(message + ": " + status);   
            }
        }

        static string GetIsNullString(RegistryKey key)
        {
            return key != null ? "not null" : "null";
        }

        /// <summary>
        /// Tries the path with the Software prefix first, then the path without it, and disposes
        /// the handle it does not return. The caller owns the returned key, which is null if
        /// neither path exists.
        /// </summary>
        static RegistryKey GetSettings(RegistryKey baseKey)
        {
            var firstPath = @"Software\" + Constants.Branding + @"\Smart Print Services\Settings";
            var secondPath = Constants.Branding + @"\Smart Print Services\Settings";
            Logger.Debug(firstPath);
            Logger.Debug(secondPath);
           
            RegistryKey settReg = baseKey.OpenSubKey(firstPath); 
            RegistryKey settRegNoReq = baseKey.OpenSubKey(secondPath);

            if (settReg == null)
            {
                settReg = settRegNoReq;
            }
            else
            {
                settRegNoReq?.Dispose();
            }

            return settReg;
        }

        /// <summary>
        /// Values are stored as strings and parsed. Port, authentication type, AlterServer and the
        /// timeout have no default, so a missing one makes int.Parse throw. A value stored as a
        /// DWORD fails the string cast. A missing server address throws too.
        /// LoadWindowsRegisterSettings turns all of these into a null result.
        /// </summary>
        public static UniversalSettings ToUniversalSettings(this RegistryKey settReg)
        {
            if(settReg == null)
            {
                return null;
            }
            using var otherReg = settReg.OpenSubKey("Other");

            if (otherReg == null)
            {
                return null;
            }

            if(string.IsNullOrEmpty((string)settReg.GetValue(ServerAddress)))
            {
                throw new NullReferenceException("serverAddress value");
            }

            var baseSettings = new UniversalSettings
            {
                SetupFennoNoAddress = (string)settReg.GetValue(ServerAddress),
                SetupPort = int.Parse((string)settReg.GetValue(ServerPort)),  
                SetupSsl = int.Parse((string)settReg.GetValue(ServerSSL, "0")),
                SetupAuthenticationType = int.Parse((string)settReg.GetValue(AuthenticationType)),
                SetupLoginType = (string)settReg.GetValue(LoginType, string.Empty),
                RememberMe = int.Parse((string)settReg.GetValue(RememberMe, "0")),
                AlterServer = int.Parse((string)otherReg.GetValue(AlterServer)),
                AlterServerCsvFile = (string)otherReg.GetValue(AlterServerCsvFile),
                EnabledDeletePendingJobs = int.Parse((string)settReg.GetValue(EnabledDeletePendingJobs, "0")),
                IdleClientTimeChecker = int.Parse((string)settReg.GetValue(IdleClientTime))
            };

            return baseSettings;
        }

        /// <summary>
        /// Changes and returns the same instance. Each value present in the key replaces the base
        /// value. For example, an HKLM port "9443" and an HKCU port "443" give 443. Login
        /// credentials are read only here, so they come from HKCU only.
        /// </summary>
        public static UniversalSettings Overlap(this UniversalSettings us, RegistryKey registerBaseKey)
        {
            //current user (hkcu)
            if (registerBaseKey.TryGetRegistryValue(ServerAddress, out string serverAddress))
            {
                us.SetupFennoNoAddress =  serverAddress;
            }

            if (registerBaseKey.TryGetRegistryValue(ServerPort, out int serverPort))
            {
                us.SetupPort = serverPort;
            }

            if (registerBaseKey.TryGetRegistryValue(ServerSSL, out int serverSSL))
            {
                us.SetupSsl = serverSSL;
            }

            if (registerBaseKey.TryGetRegistryValue(AuthenticationType, out int authenticationType))
            {
                us.SetupAuthenticationType = authenticationType;
            }

            if (registerBaseKey.TryGetRegistryValue(LoginType, out string loginType))
            {
                us.SetupLoginType = loginType;
            }

            if (registerBaseKey.TryGetRegistryValue(RememberMe, out int rememberMe))
            {
                us.RememberMe = rememberMe;
            }

            if (registerBaseKey.TryGetRegistryValue(EnabledDeletePendingJobs, out int enabledDeletePendingJobs))
            {
                us.EnabledDeletePendingJobs = enabledDeletePendingJobs;
            }

            if (registerBaseKey.TryGetRegistryValue(IdleClientTime, out int idleClientTime))
            {
                us.IdleClientTimeChecker = idleClientTime;
            }

            AuthInfo authInfo = null;
            using (var tempReg = registerBaseKey?.OpenSubKey("Login"))
            {
                if (tempReg != null)
                {
                    // An existing Login subkey creates AuthInfo even when it has no values, which
                    // makes HasUserAuthenticationInfo true.
                    authInfo = new AuthInfo();

                    if (tempReg.TryGetRegistryValue("card", out string card))
                    {
                        authInfo.Card = card;
                    }

                    if (tempReg.TryGetRegistryValue("pin", out string pin))
                    {
                        authInfo.Pin = pin;
                    }

                    if (tempReg.TryGetRegistryValue("pwd", out string pwd))
                    {
                        authInfo.Pwd = pwd;
                    }

                    if (tempReg.TryGetRegistryValue("username", out string username))
                    {
                        authInfo.User = username;
                    }
                    us.UserAuthInfo = authInfo;
                }
            }

            using (var tempReg = registerBaseKey?.OpenSubKey("Other"))
            {
                if (tempReg != null)
                {
                    if (tempReg.TryGetRegistryValue(AlterServer, out int alterServer))
                    {
                        us.AlterServer = alterServer;
                    }

                    if (tempReg.TryGetRegistryValue(AlterServerCsvFile, out string alterServerCsvFile))
                    {
                        us.AlterServerCsvFile = alterServerCsvFile;
                    }
                }
            }

            return us;
        }

        /// <summary>
        /// A missing value returns false with the default. Strings are returned as is, and ints are
        /// parsed from string values, so "443" gives 443. Non-numeric text throws FormatException,
        /// a DWORD value fails the string cast, and any other T throws InvalidCastException.
        /// </summary>
        static bool TryGetRegistryValue<T>(this RegistryKey settReg, string key, out T value)
        {
            value = default(T);
            var cacheValue = settReg?.GetValue(key);
            if (cacheValue == null) {

                return false;
            }
            if (typeof(T) == typeof(string))
            {
                value = (T)cacheValue;
                return true;
            }

            if (typeof(T) == typeof(int))
            {
                value = (T)Convert.ChangeType(int.Parse((string) cacheValue), typeof(T));
                return true;
            }

            throw new InvalidCastException($"unexpected type of generic method: {typeof(T)}");
        }
    }
}
