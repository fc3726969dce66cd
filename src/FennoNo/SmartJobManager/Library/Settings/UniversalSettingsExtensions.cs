/*
 * Reads and writes the client's settings in the Windows registry. Loading turns the machine-wide
 * settings key into a settings object with ToUniversalSettings, lays per-user values from the same
 * key under HKEY_CURRENT_USER over it with Overlap, and then fills in two accounting modes read
 * from further machine-wide subkeys. GetSettings looks up the settings key under two paths. The
 * per-user Login subkey holds the stored sign-in fields, written by
 * StoreUserWindowsRegisterSettings and removed by DeleteUserWindowsSettings. The logger is created
 * lazily under a lock.
 */
using System;
using log4net;
using Microsoft.Win32;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Library.Extensions;

namespace FennoNo.SmartJobManager.Library.Settings
{
    /// <summary>
    /// UniversalSettings extension regiter methods
    /// </summary>
    public static class UniversalSettingsExtensions
    {
        #region Constants

        private const string ServerAddress = "ServerAddress";

        private const string ServerPort = "ServerPort";

        private const string ServerSSL = "ServerSSL";

        private const string AuthenticationType = "AuthenticationType";

        private const string LoginType = "LoginType";

        private const string RememberMe = "RememberMe";

        private const string AlterServer = "AlterServer";

        private const string AlterServerCsvFile = "AlterServerTableInfo";
        
        private const string EnabledDeletePendingJobs = "EnabledDeletePendingJobs";

        private const string IdleClientTime = "InactivityTimeout";

        private const string ConnectAfterStart = "ConnectAfterStart";


        #endregion Constants

        #region Fields

        private static readonly object _logLocker = new object();

        /// <summary>
        /// Set by the first LoadWindowsRegisterSettings call, so the null checks of the registry
        /// keys are logged only on that call.
        /// </summary>
        private static bool _logFirstApproach;

        #endregion Fields

        #region Properties

        private static ILog _log;

        private static ILog Logger
        {
            get
            {
                lock (_logLocker)
                {
                    _log ??= LogManager.GetLogger(typeof(UniversalSettingsExtensions));
                    return _log;
                }
            }
        }

        #endregion Properties

        /// <summary>
        /// Delete user settings on Win registry
        /// </summary>
        public static void DeleteUserWindowsSettings()
        {
            var log = Logger;
            log.Info("Deleting user settings on the registry");

            // Registry errors are logged and not rethrown; if neither settings path exists under
            // the current user, nothing is deleted.
            try
            {
                using var settingsRegister = GetSettings(Registry.CurrentUser);
                if (settingsRegister != null)
                {
                    // GetSettings opens the key read-only, so it is reopened writable through an
                    // empty subkey name before the Login tree can be deleted. A missing Login
                    // subkey is not an error, because throwOnMissingSubKey is false.
                    using (var loginSettings = settingsRegister.OpenSubKey("", true))
                    {
                        loginSettings?.DeleteSubKeyTree("Login", false);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("Error while deleting user settings", ex, false);
            }
        }

        /// <summary>
        /// Store user login setting in Win registry
        /// </summary>
        /// <param name="info"><see cref="AuthInfo">Information about user.</see>Information about user</param>
        public static void StoreUserWindowsRegisterSettings(AuthInfo info)
        {
            var log = Logger;

            var operationSystemVersion = Environment.Is64BitOperatingSystem ? "64bit" : "32bit";

            log.Info("Updating user settings on the registry");
            log.Info($"operation system version: {operationSystemVersion}");
            try
            {
                using var settingsRegister = GetSettings(Registry.CurrentUser);
                // Always writes under the Software-prefixed path and creates the Login key if
                // needed; null fields are stored as empty strings, and any registry error is
                // logged and not rethrown.
                using (var loginSettings = Registry.CurrentUser?.CreateSubKey("Software\\" + Constants.Branding + "\\Smart Print Services\\Settings\\Login", RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    loginSettings.SetValue("username", info.User ?? string.Empty);
                    loginSettings.SetValue("pwd", info.Pwd ?? string.Empty);
                    loginSettings.SetValue("pin", info.Pin ?? string.Empty);
                    loginSettings.SetValue("card", info.Card ?? string.Empty);
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }

        /// <summary>
        /// Load settings from Windows register.
        /// </summary>
        /// <returns>Settings located in Win Register.</returns>
        public static UniversalSettings LoadWindowsRegisterSettings()
        {
            UniversalSettings settings = null;
            var log = Logger;

            // allowLog is true only for the first call in the process.
            var allowLog = !_logFirstApproach;
            if (!_logFirstApproach)
            {
                _logFirstApproach = true;
            }

            var operationSystemVersion = Environment.Is64BitOperatingSystem ? "64bit" : "32bit";
            log.Debug($"operation system version: {operationSystemVersion}");

            try
            {
                var localMachine = Registry.LocalMachine;
                var currentUser = Registry.CurrentUser;

                LogIfTrue("hklm", localMachine, allowLog);
                LogIfTrue("hkcu", currentUser, allowLog);

                // Both keys returned by GetSettings are owned here and disposed by the using
                // blocks.
                using (var oSettingsRegisterCurrentUser = GetSettings(currentUser))
                {
                    using (var oSettingsRegisterLocalMachine = GetSettings(localMachine))
                    {
                        LogIfTrue("currentUser", oSettingsRegisterCurrentUser, allowLog);
                        LogIfTrue("localMachine", oSettingsRegisterLocalMachine, allowLog);

                        // Without the machine-wide key or its Other subkey the result is null and
                        // no per-user value is used. A missing or non-numeric required number
                        // throws, is caught below, and also leads to null.
                        var localMachineSettings = oSettingsRegisterLocalMachine.ToUniversalSettings();
                        if (localMachineSettings == default)
                        {
                            return default;
                        }

                        // Per-user values win over machine-wide ones; a null per-user key leaves
                        // them as they are.
                        settings = localMachineSettings.Overlap(oSettingsRegisterCurrentUser);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("Error while loading the settings.", ex, false);
            }

            if (settings == null)
            {
                return null;
            }

            // Accounting modes are filled in only after a successful load.
            settings.FallbackAccountingMode = FbAccountingMode();
            settings.LpmAccountingMode = LpmAccountingMode();

            return settings;
        }

        private static void LogIfTrue(string message, RegistryKey key, bool allowLog)
        {
            if (allowLog)
            {
                var isNullString = GetIsNullString(key);
                Logger.Debug($"{message}: {isNullString}");
            }
        }

        private static string GetIsNullString(RegistryKey key)
        {
            return key != null ? "not null" : "null";
        }

        /// <summary>
        /// Tries the Software-prefixed path first and falls back to the path without it; the unused
        /// key is disposed. The caller owns the returned key and gets null when neither path
        /// exists. Both paths go to the debug log on every call.
        /// </summary>
        private static RegistryKey GetSettings(RegistryKey baseKey)
        {
            var firstKey = $"Software\\{Constants.Branding}\\Smart Print Services\\Settings";
            var secondKey = $"{Constants.Branding}\\Smart Print Services\\Settings";

            Logger.Debug(firstKey);
            Logger.Debug(secondKey);

            var oSettingsRegister = baseKey.OpenSubKey(firstKey);
            var secondSettingsRegister = baseKey.OpenSubKey(secondKey);

            if (oSettingsRegister == null)
                oSettingsRegister = secondSettingsRegister;
            else
                secondSettingsRegister?.Dispose();

            return oSettingsRegister;
        }

        /// <summary>
        /// Convert Win register to Universal settings
        /// </summary>
        /// <param name="settReg">Settings registers</param>
        /// <returns></returns>
        public static UniversalSettings ToUniversalSettings(this RegistryKey settReg)
        {
            if (settReg == null)
            {
                return null;
            }

            // Returns null when the key has no Other subkey, even if every other value is present.
            using var otherSetReg = settReg.OpenSubKey("Other");
            if (otherSetReg == null)
            {
                return null;
            }

            // Values are read as strings and parsed. ServerPort, AuthenticationType and
            // InactivityTimeout have no default, so a missing one makes int.Parse throw. The three
            // flags default to "0", and any non-zero number is true, so "1" and "2" both give
            // true.
            return new UniversalSettings
            {
                SetupFennoNoAddress = (string)settReg.GetValue(ServerAddress),
                SetupPort = int.Parse((string)settReg.GetValue(ServerPort)),
                SetupAuthenticationType = int.Parse((string)settReg.GetValue(AuthenticationType)),
                SetupLoginType = (string)settReg.GetValue(LoginType, string.Empty),
                RememberMe = Convert.ToBoolean(int.Parse((string)settReg.GetValue(RememberMe, "0"))),
                AlterServerCsvFile = (string)otherSetReg.GetValue(AlterServerCsvFile),
                EnabledDeletePendingJobs = Convert.ToBoolean(int.Parse((string)settReg.GetValue(EnabledDeletePendingJobs, "0"))),
                IdleClientTimeChecker = int.Parse((string)settReg.GetValue(IdleClientTime)),
                ConnectAfterStart = Convert.ToBoolean(int.Parse((string)settReg.GetValue(ConnectAfterStart, "0"))),
            };
        }

        /// <summary>
        /// Overlap settings from Win Register to settings located in file
        /// </summary>
        /// <param name="us">Settings <see cref="UniversalSettings"/>.</param>
        /// <param name="registerBaseKey"><see cref="RegistryKey"/>.</param>
        /// <returns><see cref="UniversalSettings"/>.</returns>
        public static UniversalSettings Overlap(this UniversalSettings us, RegistryKey registerBaseKey)
        {
            // Each value replaces the existing one only when this key has it; missing values keep
            // the machine-wide setting. ToUniversalSettings does not read ServerSSL, so
            // ValidateCertificate is only set here.
            if (TryGetRegistryValue<string>(registerBaseKey, ServerAddress, out var serverAddress))
            {
                us.SetupFennoNoAddress = serverAddress;
            }

            if (TryGetRegistryValue<int>(registerBaseKey, ServerPort, out var serverPort))
            {
                us.SetupPort = serverPort;
            }

            if (TryGetRegistryValue<int>(registerBaseKey, ServerSSL, out var serverSSL))
            {
                us.ValidateCertificate = Convert.ToBoolean(serverSSL);
            }

            if (TryGetRegistryValue<int>(registerBaseKey, AuthenticationType, out var authenticationType))
            {
                us.SetupAuthenticationType = authenticationType;
            }

            if (TryGetRegistryValue<string>(registerBaseKey, LoginType, out var loginType))
            {
                us.SetupLoginType = loginType;
            }

            if (TryGetRegistryValue<int>(registerBaseKey, RememberMe, out var rememberMe))
            {
                us.RememberMe = Convert.ToBoolean(rememberMe);
            }

            if (TryGetRegistryValue<int>(registerBaseKey, EnabledDeletePendingJobs, out var enabledDeletePendingJobs))
            {
                us.EnabledDeletePendingJobs = Convert.ToBoolean(enabledDeletePendingJobs);
            }

            if (TryGetRegistryValue<int>(registerBaseKey, IdleClientTime, out var idleClientTime))
            {
                us.IdleClientTimeChecker = idleClientTime;
            }

            // When a Login subkey exists, UserAuthInfo is replaced by a new object holding only
            // the fields found there, even if none are; without the subkey UserAuthInfo keeps what
            // it had.
            using (var loginSubKey = registerBaseKey?.OpenSubKey("Login"))
            {
                if (loginSubKey != null)
                {
                    us.UserAuthInfo = new AuthInfo();
                    if (TryGetRegistryValue<string>(loginSubKey, "card", out var cardNumber))
                    {
                        us.UserAuthInfo.Card = cardNumber;
                    }

                    if (TryGetRegistryValue<string>(loginSubKey, "pin", out var pin))
                    {
                        us.UserAuthInfo.Pin = pin;
                    }

                    if (TryGetRegistryValue<string>(loginSubKey, "pwd", out var pwd))
                    {
                        us.UserAuthInfo.Pwd = pwd;
                    }

                    if (TryGetRegistryValue<string>(loginSubKey, "username", out var userName))
                    {
                        us.UserAuthInfo.User = userName;
                    }
                }
            }

            return us;
        }

        /// <summary>
        /// Gives false and default when the key or the value is missing. For string the stored
        /// value must be a string; for int it must be a numeric string, so "8080" gives 8080 and a
        /// non-numeric string makes int.Parse throw. A value of another registry type fails its
        /// cast with InvalidCastException, and any T other than string or int throws the same
        /// exception.
        /// </summary>
        private static bool TryGetRegistryValue<T>(this RegistryKey settReg, string key, out T value)
        {
            value = default;
            var tmpValue = settReg?.GetValue(key);

            if (tmpValue is null)
            {
                return false;
            }

            if (typeof(T) == typeof(string))
            {
                value = (T)tmpValue;
                return true;
            }

            if (typeof(T) == typeof(int))
            {
                value = (T)(object)int.Parse((string)tmpValue);
                return true;
            }

            throw new InvalidCastException($"unexpected type of generic method: {typeof(T)}");
        }

        /// <summary>
        /// Reads the <see cref="VELRENIA.Common.Settings.AccountingMode"/> for the fallback printing.
        /// </summary>
        /// <returns>The accounting mode. <see cref="VELRENIA.Common.Settings.AccountingMode.Always"/> if no defined.</returns>
        private static VELRENIA.Common.Settings.AccountingMode FbAccountingMode()
        {
            // Reads FbOfflineMode from the machine-wide FallbackPrinter key and casts the number
            // to the enum as stored. A missing key or value, a non-string value, or text that is
            // not an integer such as "abc" gives Always. So does any registry error, which is
            // logged as a warning.
            try
            {
                var key = $"Software\\{Constants.Branding}\\Smart Print Services\\Settings\\FallbackPrinter";

                using var modeKey = Registry.LocalMachine.OpenSubKey(key, false);
                var mode = modeKey?.GetValue("FbOfflineMode") as string;
                if (mode != null && int.TryParse(mode, out var modeInt))
                {
                    return (VELRENIA.Common.Settings.AccountingMode)modeInt;
                }
            }
            catch (Exception e)
            {
                Logger.Warn("Error while reading the offline mode value from the registry.", e, false);
            }

            return VELRENIA.Common.Settings.AccountingMode.Always;
        }

        /// <summary>
        /// Reads the <see cref="VELRENIA.Common.Settings.AccountingMode"/> for LPM.
        /// </summary>
        /// <returns>The accounting mode. <see cref="VELRENIA.Common.Settings.AccountingMode.Always"/> if no defined.</returns>
        private static VELRENIA.Common.Settings.AccountingMode LpmAccountingMode()
        {
            // Follows the same rules as FbAccountingMode, but reads the AccountingMode value from
            // the LPM key.
            try
            {
                var key = $"Software\\{Constants.Branding}\\Smart Print Services\\Settings\\LPM";

                using var modeKey = Registry.LocalMachine.OpenSubKey(key, false);
                var mode = modeKey?.GetValue("AccountingMode") as string;
                if (mode != null && int.TryParse(mode, out var modeInt))
                {
                    return (VELRENIA.Common.Settings.AccountingMode)modeInt;
                }
            }
            catch (Exception e)
            {
                Logger.Warn("Error while reading the offline mode value from the registry.", e, false);
            }

            return VELRENIA.Common.Settings.AccountingMode.Always;
        }
    }
}
