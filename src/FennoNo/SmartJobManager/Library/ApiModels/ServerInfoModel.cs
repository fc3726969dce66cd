/*
 * Keeps a process-wide cached server info, refreshes it from the API, and downloads the server's
 * custom logo and caches it on disk. The cache loads on the first read of CurrentServerInfo.
 * UpdatedCurrentServerInfo schedules a refresh after a random 10 to 59 seconds, and while that
 * timer runs, a read refreshes at once instead. GetServerInfo stops the timer and returns early
 * when the session is not connected. Otherwise, under a lock, it fetches the info, starts the logo
 * download without awaiting it, and raises the session's change event.
 */
using log4net;
using FennoNo.SmartJobManager.Library.Extensions;
using FennoNo.SmartJobManager.Library.Session;
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Timers;

namespace FennoNo.SmartJobManager.Library.ApiModels
{
	public class ServerInfoModel : ServerConfigModel
	{
		#region Properties

		static readonly ILog log = LogManager.GetLogger(typeof(ServerInfo));
		private static System.Timers.Timer randomTimer = new System.Timers.Timer();
		private static object lockobject = new object();

		public string Currency => Locale.CurrencySymbol;
		public string Image => Personalization.logoUrl;
		public int currencyPrecision => Locale.CurrencyPrecision;
		public string Text => DesktopClient?.Title;
		public string Link => DesktopClient?.Link;
		/// <summary>
		/// True from the moment a refresh is scheduled until the timer fires or a read of
		/// CurrentServerInfo refreshes early.
		/// </summary>
		public static bool UpdatePending => randomTimer.Enabled;
		private static ServerInfoModel _currentServerInfo { get; set; }
		public static ServerInfoModel CurrentServerInfo
		{
			get
			{
				// A read blocks on a synchronous API call when the cache is empty or a refresh is
				// pending; when not connected, it returns the old value, which may be null.
				if (_currentServerInfo == null || randomTimer.Enabled) GetServerInfo();
				return _currentServerInfo;
			}
		}

		/// <summary>
		/// Once a download pass completes, the flag turns DownloadImage into a no-op for the rest
		/// of the process; the token tracks the logo currently saved on disk.
		/// </summary>
		private static bool customLogoDownloaded = false;
		private static string currentLogoToken = null;
		#endregion

		#region Constructor
		static ServerInfoModel()
		{
			// The timer's elapsed event and a read of CurrentServerInfo both end in GetServerInfo.
			randomTimer.Elapsed += RandomTimer_Elapsed;
		}

		#endregion

		#region Methods

		private static void RandomTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			log.Info("Random timer elapsed.");
			GetServerInfo();
		}
		public static void UpdatedCurrentServerInfo()
		{
			// Repeated calls while a refresh is pending do not push it further out.
			if (randomTimer.Enabled) return;
			var rand = new Random();
			// Random.Next(10, 60) excludes 60, so the delay is 10 to 59 whole seconds; for
			// example, 37 gives 37000 ms.
			randomTimer.Interval = rand.Next(10, 60) * 1000;
			randomTimer.Start();
			log.Info($"Random timer is started with interval {TimeSpan.FromMilliseconds(randomTimer.Interval)}");
		}

		private static void GetServerInfo()
		{
			// Stopping first makes the auto-resetting timer fire only once and clears
			// UpdatePending, even when the connection check below returns early.
			randomTimer.Stop();

			if (!SessionManager.IsConnected) return;

			// The lock serializes refreshes from the timer thread and from readers, so a second
			// caller waits and then fetches again.
			lock (lockobject)
			{
				CallUpdateServerInfo();
				SessionManager.FireServerInfoChanged();
			}
		}

		public static async void DownloadImage()
		{
			if (customLogoDownloaded) return;
			try
			{
				if (SessionManager.CurrentServerInfo != null && SessionManager.CurrentServerInfo.Image != null )
				{
					// The token is the image path with its fixed prefix removed; when it matches
					// the token stored on disk, the download is skipped.
					var newCustomLogoToken = SessionManager.CurrentServerInfo.Image.Replace("/FileSender/?token=", "");
					// The stored token is used only when both the logo file and its info file
					// exist; otherwise the in-memory token is kept and the info file's folder is
					// created.
					if (File.Exists(UniversalSettings.CustomLogoFilePath) && File.Exists(UniversalSettings.CustomLogoInfoFilePath))
					{
						currentLogoToken = LoadCustomLogoInfo();
					}
					else
					{
						var infoDir = Path.GetDirectoryName(UniversalSettings.CustomLogoInfoFilePath);
						if (!Directory.Exists(infoDir))
						{
							Directory.CreateDirectory(infoDir);
						}
					}
					if (newCustomLogoToken != currentLogoToken)
					{
						// Both old files are removed before downloading, so a failed attempt
						// leaves no pair that could match the token.
						if (File.Exists(UniversalSettings.CustomLogoFilePath)) File.Delete(UniversalSettings.CustomLogoFilePath);
						if (File.Exists(UniversalSettings.CustomLogoInfoFilePath)) File.Delete(UniversalSettings.CustomLogoInfoFilePath);

						using (var client = new WebClient())
						{
							// This sets the certificate check for the whole process through
							// ServicePointManager, not only for this client.
							ServicePointManager.ServerCertificateValidationCallback =
							ApiCaller.FennoNoApiClient.GetServerCertificateCustomValidationCallback();

							//Download custom logo
							var bytes = await client.DownloadDataTaskAsync(ApiCaller.ApiCallerAccessor.Caller.BaseAddress + SessionManager.CurrentServerInfo.Image);
							// The downloaded bytes are converted to TIFF through AppKit before
							// saving.
							var image = new AppKit.NSImage(Foundation.NSData.FromArray(bytes)).AsTiff();

							//Save this logo local
							SaveCustomLogoInfo(newCustomLogoToken);
							image.Save(UniversalSettings.CustomLogoFilePath, true);
							currentLogoToken = newCustomLogoToken;
						}
					}
					// Also set when the tokens match, but not when the server has no image, so in
					// that case every call checks again.
					customLogoDownloaded = true;
				}
			}
			catch (Exception ex)
			{
				// Because the method is async void, its exceptions must be caught here, where
				// callers cannot observe them; they are logged without a stack trace.
				log.Error("Error downloading a custom logo.", ex, false);
				customLogoDownloaded = false;
			}
		}

		/// <summary>
		/// Save the custom logo token to file
		/// </summary>
		public static void SaveCustomLogoInfo(string CustomLogoToken)
		{
			using (var sw = File.CreateText(UniversalSettings.CustomLogoInfoFilePath))
			{
				sw.Write(CustomLogoToken);
			}
		}

		/// <summary>
		/// Load the saved custom logo token
		/// </summary>
		public static string LoadCustomLogoInfo()
		{
			// Trim strips surrounding whitespace and newlines before the token is compared.
			return File.ReadAllText(UniversalSettings.CustomLogoInfoFilePath).Trim();
		}

		public static void CallUpdateServerInfo()
		{
			// Task.Run runs the async call off the caller's synchronization context before
			// GetResult blocks on it; a failure is logged and yields null.
			var info = Task.Run(async () => { 
				try { return await ApiCaller.ApiCallerAccessor.Caller.GetServerInfo(); }
				catch (Exception ex)
				{
					log.Error("Updating server info failed.", ex);
					return null;
				}
			}).GetAwaiter().GetResult();
			// A failed fetch keeps the previous cached info, and the logo step and the success log
			// still run.
			if (info != null) _currentServerInfo = info;
			// Not awaited: GetServerInfo raises its change event before the logo is saved.
			DownloadImage();
			log.Info("Server info updated.");
		}

		#endregion
	}
}
