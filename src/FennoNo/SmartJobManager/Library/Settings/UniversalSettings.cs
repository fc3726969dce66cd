/*
 * Loads the client's settings into one lazily created shared instance and exposes them mainly
 * through static accessors that read that instance. On the first read of Settings or any accessor,
 * LoadSettings parses the macOS preferences property list key by key, then loads the encrypted API
 * key and secret and the saved user authentication info from separate files. StoreSettingsForMac
 * writes a new property list as root, drops the session, then reloads in the background, notifies
 * the service over IPC and reconnects. On Windows the instance method StoreInRegistry writes
 * values to the local machine registry. The static log and ServerAddressProvider fields are used
 * by LoadSettings, so they must be assigned before the first read.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Claunia.PropertyList;
using Foundation;
using log4net;
using log4net.Util;
using VELRENIA.Common;
using VELRENIA.Common.Fallback;
using VELRENIA.Common.InterprocessMessages;
using VELRENIA.Common.Settings;
using FennoNo.SmartJobManager.Library.ApiCaller;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Library.Extensions;
using FennoNo.SmartJobManager.Library.Session;
using Newtonsoft.Json;
using Security;
using Authorization = Security.Authorization;
using NSDictionary = Claunia.PropertyList.NSDictionary;
using NSObject = Claunia.PropertyList.NSObject;

namespace FennoNo.SmartJobManager.Library.Settings
{
	using ServerInfo = VELRENIA.Common.Settings.ServerInfo;

	public class UniversalSettings
    {
		/// <summary>
		/// The declared order sets the numeric values 0, 1 and 2 that SetupAuthenticationType
		/// holds; AuthenticationType casts that integer straight to this enum.
		/// </summary>
		public enum AuthenticationModes
		{
			UserList,
			Authentication,
			MachineSession,
			/// <summary>
			/// Returned by AuthenticationType only when no settings instance could be loaded.
			/// </summary>
			Null
		}
		/// <summary>
		/// Kept equal to the last segment of the registry path that StoreInRegistry builds, which
		/// spells the same text as a literal.
		/// </summary>
		public const string RegistryFolderName = "Smart Print Services";
		/// <summary>
		/// Passed as the key material to EncryptAes and DecryptAes for the API credentials file and
		/// for the stored password and PIN, so changing it makes existing files unreadable.
		/// </summary>
		public static readonly byte[] Entropy = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

		public static ILog log;

		/// <summary>
		/// Guards lazy loading and the background reload after a store; C# locks are reentrant, so
		/// LoadSettings can read loadedSettings again on the same thread without blocking.
		/// </summary>
		private static object _lock = new object();
		/// <summary>
		/// Written only through the privileged shell in StoreSettingsForMac, but read directly by
		/// the parser.
		/// </summary>
		private static readonly string SettingsPreferencesFile = Path.Combine("/Library/Preferences/", "cz.fennono.velrenia.plist");
		/// <summary>
		/// Built from the user-domain Library folder, so each macOS user has their own agent log.
		/// </summary>
		public static readonly string LogFilePath = Path.Combine(NSSearchPath.GetDirectories(NSSearchPathDirectory.LibraryDirectory, NSSearchPathDomain.User, true).First(), "logs", Utils.GetBrandFolderName(Constants.Branding), "Desktop Client", "agent.log");
		/// <summary>
		/// Local-domain Application Support, shared by all users, in contrast to UserAppDataFolder
		/// below.
		/// </summary>
		public static string CommonAppDataFolder = Utils.GetBrandedDirectory(NSSearchPath.GetDirectories(NSSearchPathDirectory.ApplicationSupportDirectory, NSSearchPathDomain.Local, true).First(), Constants.Branding);
		public static string UserAppDataFolder = Utils.GetBrandedDirectory(NSSearchPath.GetDirectories(NSSearchPathDirectory.ApplicationSupportDirectory, NSSearchPathDomain.User, true).First(), Constants.Branding);
		public static string ServiceLogFilePath = Path.Combine(CommonAppDataFolder, "log", "daemon.log");
		/// <summary>
		/// Placed in a branded folder under the Shared folder of the local users directory, so the
		/// logo file is reachable by every account.
		/// </summary>
		public static string CustomLogoFilePath = Path.Combine(Utils.GetBrandedDirectory(Path.Combine(NSSearchPath.GetDirectories(NSSearchPathDirectory.UserDirectory, NSSearchPathDomain.Local, true)[0], "Shared"), Constants.Branding), "custom_logo.jpg");
		public static string CustomLogoInfoFilePath = Path.Combine(Utils.GetBrandedDirectory(Path.Combine(NSSearchPath.GetDirectories(NSSearchPathDirectory.UserDirectory, NSSearchPathDomain.Local, true)[0], "Shared"), Constants.Branding), "custom_logo.info");
        //Settings and defaults
        /// <summary>Address of Server accessed by Desktop Client</summary>
        public string SetupFennoNoAddress { get; set; }

		//Port of FennoNo ip:port - Setup web console
		public int SetupPort { get; set; }

		//Central Server of  ip:port 
		public string CentralServerAddress { get; set; }
		//Central Server Port of  ip:port 
		public int CentralServerPort { get; set; }

		//SSL
		public bool ValidateCertificate { get; set; }

		//Type of login (p Pin, u User, c Card)
		public string SetupLoginType { get; set; }

		//Type of authentication when login is clicked (0 By user selection,1 SDK,2 Client session)
		public int SetupAuthenticationType { get; set; }

		//Remember authentication
		public bool RememberMe { get; set; }

		//Informations about used user 
		public AuthInfo UserAuthInfo { get; set; }

		//Source file and location of Alterner
		public string AlterServerCsvFile { get; set; }

		//Time counter (Default)
		public int IdleClientTimeChecker { get; set; }

		//Enabled or disabled delete pending jobs
		public bool EnabledDeletePendingJobs { get; set; }

		//Unsecure Communication Enabled a Disabled
		public int AllowUnsecureCommunication { get; set; }

		// Fallback accouting mode
		public AccountingMode FallbackAccountingMode { get; set; }

		// LPM accouting mode
		public AccountingMode LpmAccountingMode { get; set; }

		// Start Connection after Launch
		public bool ConnectAfterStart { get; set; }

		/// <summary>
		/// Stored in the property list as a long and cast back to the enum when loading.
		/// </summary>
		public ServerSourceType ServerSourceType { get; set; }

		// Secure printing
		public bool SecurePrinting { get; set; }

		//Spooling settings
		public bool JobParser { get; set; }
		/// <summary>
		/// The macOS loader overwrites this with 515 whatever the property list holds, even though
		/// StoreSettingsForMac writes it out.
		/// </summary>
		public int ClientSpoolingLprPort { get; set; } = 515;
		public bool ClientSpooling { get; set; }
		public int ClientSpoolingJobExpirationInterval { get; set; }
		public int ClientSpoolingMaxJobStorageFolderSize { get; set; }

		//Fallback Printing
		public bool FallbackPrinting { get; set; }
		public FallbackMode FallbackMode { get; set; }
		public string FallbackPrinterAddress { get; set; }
		/// <summary>
		/// Read from and written to the plist key FallbackLastPrintersUsed, not a key matching this
		/// property name.
		/// </summary>
		public int FallbackLastPrinterUsed { get; set; }
		public string FallbackPrintingProtocol { get; set; }
		public int FallbackPrintingPort { get; set; }
		public string FallbackPrintingQueue { get; set; }
		public bool FallbackAccounting { get; set; }

		//LPM settings
		public bool LocalPrintMonitoring { get; set; }
		public string LocalPrintMonitoringPorts { get; set; }
		public int PrintServerLprPort { get; set; }

		/// <summary>
		/// Read with TryGetValue from the key HeartBeatTimeout, so a property list without that key
		/// keeps this default of 60.
		/// </summary>
		public int HeartbeatTimeout { get; set; } = 60;

		//region fast access properties
		[JsonIgnore]
		private static UniversalSettings _loadedSettings;

		/// <summary>
		/// Returns the cached instance, loading it under the lock on first use; if loading fails,
		/// the field stays null and each later access tries to load again.
		/// </summary>
		[JsonIgnore]
		private static UniversalSettings loadedSettings
		{
			get
			{
				lock (_lock)
				{
					if (_loadedSettings == null)
					{
						LoadSettings();
					}

					return _loadedSettings;
				}
			}
		}

		[JsonIgnore]
		public static UniversalSettings Settings => loadedSettings;
		//end region

		public static MessageManager IpcMessageManagerClient;
		public static IpcPrintServerAddressProvider ServerAddressProvider;

		#region Loading, getting

		private static void LoadSettings()
		{

			try
			{
				log.Info("Loading the settings.");
				// Clears the provider's cached server info, which the static ServerInfo property
				// returns, before the settings are read again.
				ServerAddressProvider.ServerInfo = null;

				switch (Constants.CurrentPlatform)
				{
					case Constants.Platforms.Mac:
						LoadSettingsForMac();
						break;
					// Nothing is read here on Windows; the Windows registry settings are loaded
					// only through HasUserAuthenticationInfo.
					case Constants.Platforms.Windows:
						// do nothing
						break;
				}

				if (_loadedSettings != null)
				{
					// An empty login type falls back to "p", so HasAuthenticationByPin is the one
					// that can be true by default.
					if (string.IsNullOrEmpty(_loadedSettings.SetupLoginType))
						_loadedSettings.SetupLoginType = "p";
					// Without Remember me, any saved credentials are deleted on every load. This
					// relies on loadedSettings returning the instance just set, which it does
					// because _loadedSettings is no longer null.
					if (HasUserAuthenticationInfo && !RememberMeOption)
						ResetUserAuthInfoSettings();
				}
			}
			catch (Exception exception)
			{
				// Any parse, cast or file error ends up here, leaving the previous instance, or
				// null, in place.
				log.Error("Error while loading the settings.", exception, false);
			}
		}

		private static void LoadSettingsForMac()
		{
			// A root that is not a dictionary fails this cast and is caught by LoadSettings.
			var nsDictionary = (NSDictionary)PropertyListParser.Parse(SettingsPreferencesFile);
			// When parsing yields null, the previous instance is kept, but the credential loaders
			// below still run.
			if (nsDictionary != null)
			{
				_loadedSettings = new UniversalSettings();
				_loadedSettings.SetupFennoNoAddress = (string)nsDictionary["SetupFennoNoAddress"].ToObject();
				_loadedSettings.SetupPort = (int)nsDictionary["SetupPort"].ToObject();
				_loadedSettings.CentralServerAddress = (string)nsDictionary["CentralServerAddress"].ToObject();
				_loadedSettings.CentralServerPort = (int)nsDictionary["CentralServerPort"].ToObject();
				_loadedSettings.RememberMe = (bool)nsDictionary["RememberMe"].ToObject();

				_loadedSettings.ValidateCertificate = (bool)nsDictionary["ValidateCertificate"].ToObject();
				_loadedSettings.SetupLoginType = (string)nsDictionary["SetupLoginType"].ToObject();
				_loadedSettings.SetupAuthenticationType = (int)nsDictionary["SetupAuthenticationType"].ToObject();

				_loadedSettings.AlterServerCsvFile = (string)nsDictionary["AlterServerCsvFile"].ToObject();

				_loadedSettings.ClientSpooling = (bool)nsDictionary["ClientSpooling"].ToObject();
				_loadedSettings.ClientSpoolingLprPort = 515;
				_loadedSettings.JobParser = (bool)nsDictionary["JobParser"].ToObject();
				_loadedSettings.ClientSpoolingJobExpirationInterval = (int)nsDictionary["ClientSpoolingJobExpirationInterval"].ToObject();
				_loadedSettings.ClientSpoolingMaxJobStorageFolderSize = (int)nsDictionary["ClientSpoolingMaxJobStorageFolderSize"].ToObject();

				// Fallback printing
				_loadedSettings.FallbackPrinting = (bool)nsDictionary["FallbackPrinting"].ToObject();
				_loadedSettings.FallbackPrinterAddress = (string)nsDictionary["FallbackPrinterAddress"].ToObject();
				// Plural key name, matching the one StoreSettingsForMac writes.
				_loadedSettings.FallbackLastPrinterUsed = (int)nsDictionary["FallbackLastPrintersUsed"].ToObject();
				_loadedSettings.FallbackPrintingProtocol = (string)nsDictionary["FallbackPrintingProtocol"].ToObject();
				_loadedSettings.FallbackPrintingPort = (int)nsDictionary["FallbackPrintingPort"].ToObject();
				_loadedSettings.FallbackPrintingQueue = (string)nsDictionary["FallbackPrintingQueue"].ToObject();
				_loadedSettings.FallbackAccounting = (bool)nsDictionary["FallbackAccounting"].ToObject();
				_loadedSettings.FallbackAccountingMode = (AccountingMode)nsDictionary["FallbackAccountingMode"].ToObject();

				// The plist key InactivityTimeout maps to IdleClientTimeChecker, the same pairing
				// StoreSettingsForMac and StoreInRegistry use.
				_loadedSettings.IdleClientTimeChecker = (int)nsDictionary["InactivityTimeout"].ToObject();
				_loadedSettings.EnabledDeletePendingJobs = (bool)nsDictionary["EnabledDeletePendingJobs"].ToObject();

				// LPM settings
				_loadedSettings.LocalPrintMonitoring = (bool)nsDictionary["LocalPrintMonitoring"].ToObject();
				_loadedSettings.LocalPrintMonitoringPorts = (string)nsDictionary["LocalPrintMonitoringPorts"].ToObject();

				// Connect after start
				_loadedSettings.ConnectAfterStart = (bool)nsDictionary["ConnectAfterStart"].ToObject();

				_loadedSettings.PrintServerLprPort = (int)nsDictionary["PrintServerLprPort"].ToObject();
				_loadedSettings.ServerSourceType = (ServerSourceType)nsDictionary["ServerSourceType"].ToObject();
				_loadedSettings.FallbackMode = (FallbackMode)nsDictionary["FallbackMode"].ToObject();
				_loadedSettings.LpmAccountingMode = (AccountingMode)nsDictionary["LpmAccountingMode"].ToObject();
				_loadedSettings.SecurePrinting = (bool)nsDictionary["SecurePrinting"].ToObject();
				// HeartBeatTimeout is the only key read with TryGetValue; every other key above is
				// fetched through the indexer.
				if (nsDictionary.TryGetValue("HeartBeatTimeout", out NSObject heartbeatTimeout))
					_loadedSettings.HeartbeatTimeout = (int)heartbeatTimeout.ToObject();
			}

			// Runs even when the property list gave no dictionary, so ApiKey and ApiSecret can be
			// set without settings. LoadUserAuthInfoForMac then does nothing, because it needs
			// _loadedSettings.
			LoadApiKeyAndSecretForMac();
			LoadUserAuthInfoForMac();
		}

		/// <summary>
		/// Returns false only when the privileged write reports a nonzero exit code. On true the
		/// reload and reconnect are still running in the background when the method returns.
		/// </summary>
		public static bool StoreSettingsForMac(UniversalSettings universalSettings)
		{
			// Enum values and several integers are stored as long, and each key must match the one
			// LoadSettingsForMac reads back.
			var plistFileData = new NSDictionary
			{
				{ "ServerSourceType",(long)universalSettings.ServerSourceType },
				{ "SetupFennoNoAddress", universalSettings.SetupFennoNoAddress},
				{ "SetupPort", universalSettings.SetupPort},
				{ "CentralServerAddress", universalSettings.CentralServerAddress },
				{ "CentralServerPort", universalSettings.CentralServerPort },
				{ "RememberMe", universalSettings.RememberMe },
				{ "AlterServerCsvFile",  universalSettings.AlterServerCsvFile },

				{ "ValidateCertificate", universalSettings.ValidateCertificate },
				{ "SetupLoginType", universalSettings.SetupLoginType },
				{ "SetupAuthenticationType", universalSettings.SetupAuthenticationType },
				{ "ClientSpoolingLprPort", universalSettings.ClientSpoolingLprPort },
				{ "ClientSpooling", universalSettings.ClientSpooling },
				{ "JobParser", universalSettings.JobParser },
				{ "ClientSpoolingJobExpirationInterval", universalSettings.ClientSpoolingJobExpirationInterval },
				{ "ClientSpoolingMaxJobStorageFolderSize", universalSettings.ClientSpoolingMaxJobStorageFolderSize },

				{ "FallbackPrinting", universalSettings.FallbackPrinting },
				{ "FallbackLastPrintersUsed", universalSettings.FallbackLastPrinterUsed },
				{ "FallbackPrintingPort", universalSettings.FallbackPrintingPort },
				{ "FallbackPrintingProtocol", universalSettings.FallbackPrintingProtocol },
				{ "FallbackPrintingQueue", universalSettings.FallbackPrintingQueue },
				{ "FallbackPrinterAddress",  universalSettings.FallbackPrinterAddress },
				{ "FallbackAccounting", universalSettings.FallbackAccounting },
				{ "FallbackMode", (long)universalSettings.FallbackMode },
				{ "FallbackAccountingMode", (long)universalSettings.FallbackAccountingMode },
				{ "LpmAccountingMode", (long)universalSettings.LpmAccountingMode },

				{ "AppendDomainToUsername", false },
				{ "HeartBeatTimeout", (long)universalSettings.HeartbeatTimeout },

				{ "LocalPrintMonitoring", universalSettings.LocalPrintMonitoring },
				{ "LocalPrintMonitoringPorts", universalSettings.LocalPrintMonitoringPorts },
				{ "EnabledDeletePendingJobs", universalSettings.EnabledDeletePendingJobs },
				{ "InactivityTimeout", (long)universalSettings.IdleClientTimeChecker },
				{ "ConnectAfterStart", universalSettings.ConnectAfterStart },
				{ "PrintServerLprPort", (long)universalSettings.PrintServerLprPort },
				{ "SecurePrinting", universalSettings.SecurePrinting }
			};
			// Previos data
			if (((NSDictionary)PropertyListParser.Parse(SettingsPreferencesFile)).TryGetValue("Version", out NSObject version))
			{
				// Carries the existing file's Version entry into the new file. The existing file
				// is parsed to get it, so it must already be a dictionary property list; a parse
				// error here reaches the caller.
				plistFileData.Add("Version", version);
			}

			// The XML is base64-encoded so it can pass through echo as one shell word and be
			// decoded back into the file.
			var base64XmlPropertyList = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(plistFileData.ToXmlPropertyList()));
			// Asks the user for administrator rights, because the preferences file under
			// /Library/Preferences is written as root.
			using (var helper = Authorization.Create(AuthorizationFlags.Defaults)) // run as root
			{
				var execResult = helper.ExecuteWithPrivileges(
					"/bin/sh",
					AuthorizationFlags.Defaults,
					new[] { "-c", "echo " + base64XmlPropertyList + " | base64 --decode > " + SettingsPreferencesFile });
				// Waits briefly after the privileged command starts before its result is checked
				// and the file is read again.
				System.Threading.Thread.Sleep(150);
				if (execResult != 0)
				{
					log.Error("Performing command c echo " + base64XmlPropertyList + " | base64 --decode > " + SettingsPreferencesFile + " failed with result " + execResult);
					// On failure the session is left connected and the settings are not reloaded.
					return false;
				}
			}

			//reconnect to server with updated setting
			SessionManager.Disconnect(disconnectFromService: true);
			// The reload and reconnect run off the calling thread. The lock makes LoadSettings
			// wait for any lazy load already in progress, and the service is notified and the API
			// caller refreshed before reconnecting.
			Task.Run(async () =>
			{
				lock (_lock)
				{
					LoadSettings();
				}
				SessionManager.ResetIdleChecker();
				IpcMessageManagerClient.SendMessageToServer(new SettingsChanged());
				ApiCallerAccessor.RefreshCaller();
				await SessionManager.Connect(usePingForTimer: false);
			});

			return true;
		}

		/// <summary>
		/// Reads the provider's value, which LoadSettings sets to null on each load.
		/// </summary>
		public static ServerInfo ServerInfo => ServerAddressProvider.ServerInfo;

		public static bool Ssl
		{
			// Convert.ToBoolean returns false for a null boxed value, so no loaded settings means
			// Ssl is false.
			get { return Convert.ToBoolean(loadedSettings?.ValidateCertificate); }
		}

		public static string ApiKey { get; private set; }

		public static string ApiSecret { get; private set; }

		/// <summary>
		/// Unlike the neighbouring accessors, this dereferences loadedSettings without a
		/// null-conditional.
		/// </summary>
		public static AccountingMode FbAccountingMode => loadedSettings.FallbackAccountingMode;

		/// <summary>
		/// Yields 0 when no settings are loaded, because Convert.ToInt32 maps null to zero.
		/// </summary>
		public static int IdleClientTime => Convert.ToInt32(loadedSettings?.IdleClientTimeChecker);

		public static bool IsEnabledDeletePendingJob => Convert.ToBoolean(loadedSettings?.EnabledDeletePendingJobs);

		public static AuthenticationModes AuthenticationType
		{
			get
			{
				if (loadedSettings == null)
					return AuthenticationModes.Null;

				// 0 means UserList, 1 Authentication and 2 MachineSession; an integer outside
				// these passes through as an unnamed enum value.
				return (AuthenticationModes)loadedSettings.SetupAuthenticationType;
			}
		}

		public static bool HasAuthenticationByPin => VerifyAuthenticationType("p");

		public static bool HasAuthenticationByUserAndPassword => VerifyAuthenticationType("u");

		public static bool HasAuthenticationByCard => VerifyAuthenticationType("c");

		public static bool RememberMeOption => Convert.ToBoolean(loadedSettings?.RememberMe);

		private static bool? _debugEnabled;

		public static bool DebugEnabled
		{
			get
			{
				if (_debugEnabled == null)
				{
					// Any non-empty value turns debugging on; the result is cached for the life of
					// the process.
					string environmentDebugFlag = Environment.GetEnvironmentVariable("FENNONO_DEBUG");
					_debugEnabled = !string.IsNullOrEmpty(environmentDebugFlag);
				}
				return _debugEnabled.Value;
			}

		}

		private static bool VerifyAuthenticationType(string typeToVerify)
		{
			// Both conditions are needed: the mode must be Authentication (1), and the login type
			// must contain the letter. For example, "pc" makes the PIN and card checks true and
			// the user-and-password check false.
			return loadedSettings != null && loadedSettings.SetupAuthenticationType == (int)AuthenticationModes.Authentication && loadedSettings.SetupLoginType.Contains(typeToVerify);
		}

		private static void MigrateApiKeyOld(string destFilePath)
		{
			// Old credentials file in the home folder, moved to the new location if it exists.
			string oldFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), $"com.fennono.smart-job-manager.credentials.plist");
			string destDir = Path.GetDirectoryName(destFilePath);
			if (!Directory.Exists(destDir))
			{
				// Creates the target folder so that both the move here and the later write in
				// SaveApiKeyAndSecretForMac have somewhere to go.
				Directory.CreateDirectory(destDir);
			}
			if (File.Exists(oldFilePath))
			{
				File.Move(oldFilePath, destFilePath);
			}
		}

		private static void LoadApiKeyAndSecretForMac()
		{
			string filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library/VELRENIA/cz.fennono.velrenia.credentials.conf");
			MigrateApiKeyOld(filePath);

			if (File.Exists(filePath))
			{
				string fileContent = File.ReadAllText(filePath);

				// The decrypted text holds the key and secret joined by a colon. For example,
				// "abc:def" gives key "abc" and secret "def"; only the first two pieces are used.
				var apiKeyWithSecretFromFile = fileContent.DecryptAes(Entropy).Split(':');

				ApiKey = apiKeyWithSecretFromFile[0];
				ApiSecret = apiKeyWithSecretFromFile[1];
			}
		}

		private static void LoadUserAuthInfoForMac()
		{
			string filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), $"com.fennono.smart-job-manager.usersettings.plist");

			if (File.Exists(filePath))
			{
				// Saved credentials are not loaded in MachineSession mode, and they are never
				// loaded when no settings instance exists.
				if (_loadedSettings != null && _loadedSettings.SetupAuthenticationType != (int)AuthenticationModes.MachineSession)
				{
					var fileContent = File.ReadAllText(filePath);
					var authInfo = JsonConvert.DeserializeObject<AuthInfo>(fileContent);

					// Only the password and PIN are stored encrypted; a null field stays null.
					authInfo.Pwd = authInfo.Pwd?.DecryptAes(Entropy);
					authInfo.Pin = authInfo.Pin?.DecryptAes(Entropy);
					_loadedSettings.UserAuthInfo = authInfo;
				}
			}
		}

		public static bool HasUserAuthenticationInfo
		{
			get
			{
				if (loadedSettings?.UserAuthInfo == null)
				{
					// On Windows a missing auth info replaces the whole shared instance with the
					// registry load, not just the auth info.
					if (Constants.CurrentPlatform == Constants.Platforms.Windows)
						_loadedSettings = UniversalSettingsExtensions.LoadWindowsRegisterSettings();
					else
						LoadUserAuthInfoForMac();
				}

				// Reads loadedSettings again because the branch above may have swapped the
				// instance.
				return loadedSettings?.UserAuthInfo != null;
			}
		}

		public static AuthInfo UserAuthenticationInfo => loadedSettings?.UserAuthInfo;

		public static void ResetUserAuthInfoSettings()
		{
			// The check can reload the settings first, so the deletion acts on whatever instance
			// it leaves in place.
			if (HasUserAuthenticationInfo)
			{
				if (Constants.CurrentPlatform == Constants.Platforms.Windows)
				{
					UniversalSettingsExtensions.DeleteUserWindowsSettings();
				}
				else
				{
					string filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), $"com.fennono.smart-job-manager.usersettings.plist");
					if (File.Exists(filePath))
					{
						File.Delete(filePath);
					}
				}

				// Clears the in-memory copy only after the stored copy is deleted, so
				// HasUserAuthenticationInfo then reports false.
				_loadedSettings.UserAuthInfo = null;
			}
		}

		private static Version _projectVersion;
		public static Version ProjectVersion
		{
			get
			{
				if (_projectVersion == null)
				{
					var version = NSBundle.MainBundle.ObjectForInfoDictionary("CFBundleShortVersionString").ToString();
					var build = NSBundle.MainBundle.ObjectForInfoDictionary("CFBundleVersion").ToString();
					// Joins the short version and the build number, so "2.1" and build "345" give
					// Version 2.1.345. It is cached after the first read.
					_projectVersion = new Version($"{version}.{build}");
				}

				return _projectVersion;
			}
		}

		private static string _revisionName;
		public static string RevisionName
		{
			get
			{
				if (_revisionName == null)
				{
					// Read once from the main bundle's Info.plist key RevisionName and cached.
					_revisionName = NSBundle.MainBundle.ObjectForInfoDictionary("RevisionName").ToString();
				}

				return _revisionName;
			}
		}

		#endregion

		#region Setting

		public static void UpdateApiKeyAndSecret(string apiKey, string apiSecret)
		{
			// Memory is updated before the file, so the new values are visible even if the write
			// below throws.
			ApiKey = apiKey;
			ApiSecret = apiSecret;
			SaveApiKeyAndSecretForMac();
		}

		private static void SaveApiKeyAndSecretForMac()
		{
			string filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library/VELRENIA/cz.fennono.velrenia.credentials.conf");

			// Stored as "key:secret" encrypted with Entropy, the format LoadApiKeyAndSecretForMac
			// splits back apart.
			string content = (ApiKey + ":" + ApiSecret).EncryptAes(Entropy);
			File.WriteAllText(filePath, content);
		}

		/// <summary>
		/// This log parameter hides the static log field; a null log returns false without writing
		/// anything.
		/// </summary>
		public bool StoreInRegistry(ILog log)
		{
			if (log == null)
			{
				return false;
			}
			try
			{
				StoreInRegistry();
				log.Info("Setup finished successfully!");
			}
			catch (Exception exception)
			{
				// Any registry error is logged and reported as false instead of being thrown.
				log.Error("Setup failed!", exception, false);
				return false;
			}
			return true;
		}

		private void StoreInRegistry()
		{
			var registryPath = @"Software\" + Constants.Branding + @"\Smart Print Services";

			// Opens the key for writing or creates it. Creating Settings also creates the parent
			// key, which the later OpenSubKey on registryPath relies on.
			using var settingsKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(registryPath + @"\Settings", true) ??
							  Microsoft.Win32.Registry.LocalMachine.CreateSubKey(registryPath + @"\Settings");
			using var settingsOtherKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(registryPath + @"\Settings\Other", true) ??
								   Microsoft.Win32.Registry.LocalMachine.CreateSubKey(registryPath + @"\Settings\Other");

			// Every value uses RegistryValueKind.String, so booleans are stored as "True" or
			// "False" and integers as their decimal text.
			settingsKey.SetValue("AuthenticationType", SetupAuthenticationType, Microsoft.Win32.RegistryValueKind.String);
			settingsKey.SetValue("LoginType", SetupLoginType, Microsoft.Win32.RegistryValueKind.String);
			settingsKey.SetValue("RememberMe", RememberMe, Microsoft.Win32.RegistryValueKind.String);
			settingsKey.SetValue("ServerAddress", SetupFennoNoAddress, Microsoft.Win32.RegistryValueKind.String);
			settingsKey.SetValue("ServerPort", SetupPort, Microsoft.Win32.RegistryValueKind.String);
			settingsKey.SetValue("ServerSSL", ValidateCertificate, Microsoft.Win32.RegistryValueKind.String);
			// This one value goes to the Settings\Other subkey; the rest go to Settings.
			settingsOtherKey.SetValue("AlterServerTableInfo", AlterServerCsvFile, Microsoft.Win32.RegistryValueKind.String);
			settingsKey.SetValue("EnabledDeletePendingJobs", EnabledDeletePendingJobs, Microsoft.Win32.RegistryValueKind.String);
			settingsKey.SetValue("InactivityTimeout", IdleClientTimeChecker, Microsoft.Win32.RegistryValueKind.String);

			using Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(registryPath ?? "", true);
			// Stores the folder of this assembly and the entry assembly's version on the parent
			// key.
			key.SetValue("Path", Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
			key.SetValue("Version", Assembly.GetEntryAssembly().GetName().Version);
		}

		#endregion

		public static bool IsUnsecureCommunicationAllowed()
		{
			// Depends only on ValidateCertificate through Ssl; the AllowUnsecureCommunication
			// property is not consulted.
			return !Ssl;
		}

		public static bool IsSpsLpmEnabled()
		{
			return false;
		}

		public static bool IsAppendDomainEnabled()
		{
			// Always false, matching the AppendDomainToUsername value that StoreSettingsForMac
			// always writes.
			return false;
		}

		public static string GetEnvironmentUser()
		{
			// Returns the user name of the account running the process.
			return Environment.UserName;
		}
	}
}
