/*
 * Server configuration tree as read from the API: version and admin contact, then one nested model
 * for each area, among them locale, network, personalization, desktop client, quota and credit
 * switches, projects, printers, FTP, mobile and accounting. Most properties carry no JsonProperty
 * and rely on Newtonsoft's default name matching, which ignores case, so camelCase keys fill the
 * PascalCase names. The few attributes rename keys that differ from their properties.
 * ServerInfoModel extends this class with shortcut getters and refresh logic.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace FennoNo.SmartJobManager.Library.ApiModels
{
	public class ServerConfigModel
	{
		public string Version { get; set; }
		public string AdminEmail { get; set; }

		/// <summary>
		/// ServerInfoModel's Currency and currencyPrecision read through Locale, and Image through
		/// Personalization, without null checks, so those getters need these sections present.
		/// </summary>
		public LocaleModel Locale { get; set; }

		public NetworkModel Network { get; set; }

		public List<string> SupportedFormats { get; set; }

		public PersonalizationModel Personalization { get; set; }

		public SJMModel DesktopClient { get; set; }

		public LPMModel Lpm { get; set; }

		public QuotaModel Quota { get; set; }
		public CreditModel Credit { get; set; }

		public ProjectsModel Projects { get; set; }

		public PrintersModel Printers { get; set; }

		public FtpModel Ftp { get; set; }
		public MobileModel Mobile { get; set; }

		public AccountingModel Accounting { get; set; }

		public class PersonalizationModel
		{
			/// <summary>
			/// These lowercase names still match on read because matching ignores case, but they
			/// are written lowercase when serialized.
			/// </summary>
			public string logoUrl { get; set; }
			public string terminalLogoUrl { get; set; }
			public string TerminalThemeId { get; set; }
		}

		public class SJMModel
		{
			public string Title { get; set; }

			public string Link { get; set; }
		}

		//LPM
		public class LPMModel
		{
			public bool UserCreationAllowed { get; set; }
		}

		public class MobileModel
		{
			public bool Enabled { get; set; }
			public bool AllowPrintersLogin { get; set; }
			public string Hostname { get; set; }
			public int Port { get; set; }
			public string MobileUnlockUrl { get; set; }
		}

		//Projects
		public class ProjectsModel
		{
			public bool Enabled { get; set; }
			public bool AllowNoProject { get; set; }
			public bool ScanProjectEnabled { get; set; }

			public bool EnableOnLocalPrinters { get; set; }
		}

		//Credit
		public class CreditModel
		{
			public bool Enabled { get; set; }
		}

		//Quota
		public class QuotaModel
		{
			public bool Enabled { get; set; }
		}

		public class AccountingModel
		{
			public int Mode { get; set; }
		}

		public class LocaleModel
		{
			/// <summary>
			/// Both keys here differ from the property names: lang fills Locale and currency fills
			/// CurrencySymbol.
			/// </summary>
			[JsonProperty("lang")]
			public string Locale { get; set; }

			public int CurrencyPrecision { get; set; }

			[JsonProperty("currency")]
			public string CurrencySymbol { get; set; }
		}

		public class NetworkModel
		{
			public string Hostname { get; set; }
			public int WebServerPort { get; set; }
			public int WebServerPortSsl { get; set; }
			public int smtpPort { get; set; }
		}

		public class PrintersModel
		{
			public bool PrintAllAfterLogin { get; set; }
			public bool KeepPrintingAfterLogout { get; set; }
			public bool EnableProblemReporting { get; set; }

			[JsonProperty("localSpool")]
			public LocalSpoolSettingsModel LocalSpoolSettings { get; set; }
			[JsonProperty("offlineLogin")]
			public OfflineLoginSettingsModel OfflineLoginSettings { get; set; }

			public class LocalSpoolSettingsModel
			{
				public bool Enabled { get; set; }
				/// <summary>
				/// The JSON key deleteTimeout fills DeleteHours, both here and in the offline login
				/// settings.
				/// </summary>
				[JsonProperty("deleteTimeout")]
				public int DeleteHours { get; set; }
				public bool FollowMe { get; set; }
			}

			public class OfflineLoginSettingsModel
			{
				public bool Enabled { get; set; }
				[JsonProperty("deleteTimeout")]
				public int DeleteHours { get; set; }

				/// <summary>
				/// The sync key fills SyncSettings, whose syncInterval key fills Interval.
				/// </summary>
				[JsonProperty("sync")]
				public OfflineLoginSyncSettingsModel SyncSettings { get; set; }

				public class OfflineLoginSyncSettingsModel
				{
					public bool Enabled { get; set; }
					[JsonProperty("syncInterval")]
					public int Interval { get; set; }
				}
			}

			public enum ClickType
			{
				Japan,
				Europe
			}
		}

		public class FtpModel
		{
			public bool Enabled { get; set; }
			public int Port { get; set; }
		}
	}
}
