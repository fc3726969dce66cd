/*
 * Runs the user-info popover end to end. Its controls are clicked, typed into and read through
 * Hand commands sent with app.Do, its text is checked in app.Show output, and the server's HTTP
 * log is checked with server.WaitFor. It covers the balances, the help link, logout, held jobs and
 * the icon, the log file, the About and Settings popovers, choosing a server by subnet, and Quit.
 * LogInRoot is also used by other test classes. Dispose logs out, deletes the stored login file
 * and hides the popover after each test, also a failed one. The last test starts the built program
 * as a separate process with its own home folder.
 */
using System.Diagnostics;
using AppKit;
using FennoNo.SmartJobManager.Library;
using FennoNo.SmartJobManager.Library.ApiCaller;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Library.Notification;
using FennoNo.SmartJobManager.Library.Session;
using FennoNo.SmartJobManager.Mac;
using Xunit;

namespace SmartJobManager.Tests
{
	/// <summary>The user-info popover, run from the menu-bar icon against the stand-in server.</summary>
	public class InfoTests : IDisposable
	{
		readonly TestServer server = TestServer.Instance;
		readonly TestApp app = TestApp.Instance;

		/// <summary>Logs root in as the login popover does (validated on the server, a session of five minutes).</summary>
		internal static void LogInRoot()
		{
			var app = TestApp.Instance;
			if (!app.Get(() => SessionManager.IsConnected))
			{
				// The second click closes the popover that the first one opened.
				app.Do("icon"); // a popover shown while disconnected connects
				app.Do("icon");
			}
			// Waits up to 40 for the connection.
			Assert.True(app.Until(() => SessionManager.IsConnected, 40));
			// GetResult rethrows a failure of the validation call without wrapping it.
			var user = ApiCallerAccessor.Caller.ValidateUser(new AuthInfo { User = "root", Pwd = "root" }).GetAwaiter().GetResult();
			app.Run(() => SessionManager.CreateUserSession(user, TimeSpan.FromMinutes(5)));
		}

		/// <summary>Clicks the icon until the user-info popover shows (a job popover just closed gives the icon back a moment later).</summary>
		void ShowUserInfo()
		{
			// Up to three tries, each waiting 5 for the popover line, before the test fails.
			for (var i = 0; i < 3; i++)
			{
				app.Run(() => FennoNo.SmartJobManager.Mac.Control.MenuBarIcon.CurrentMenuBarIcon.HidePopover());
				app.Drain();
				app.Do("icon");
				if (app.WaitFor("popover shown: UserInfoViewController", 5) != null)
					return;
			}
			Assert.Fail("no user-info popover");
		}

		/// <summary>Leaves the program as the test found it also when the test fails: nobody logged in, no login stored,
		/// no popover shown.</summary>
		public void Dispose()
		{
			SessionManager.UserSession?.Logout(); // off the main thread, as JobsTests logs out
			File.Delete(LoginTests.CredentialsFile);
			app.Run(() => FennoNo.SmartJobManager.Mac.Control.MenuBarIcon.CurrentMenuBarIcon.HidePopover());
		}

		/// <summary>
		/// The first line whose text, without leading blanks, starts with that prefix, or null when
		/// there is none.
		/// </summary>
		static string Line(List<string> lines, string start) => lines.FirstOrDefault(l => l.TrimStart().StartsWith(start));

		[Fact]
		public void ShowsTheUserTheServerLinkAndTheBalancesFetchedOnOpenAndOnRefresh()
		{
			ShowUserInfo();
			var lines = app.Show();
			Assert.Equal("Username = Please log in", Line(lines, "Username").Trim());
			// Closes the popover before logging in, so ShowUserInfo opens a fresh one for the
			// logged-in user.
			app.Do("icon");
			LogInRoot();
			server.Drain();
			ShowUserInfo();
			Assert.NotNull(server.WaitFor(l => l.Contains("GET /api/v3/users/1/accounts/quota/balance")));
			// The balances can arrive after the popover is shown, so the table is polled through
			// Hand rather than read once.
			Assert.True(app.Until(() => Hand(l => l.Contains("AccountTable: ") && l.Contains("Monthly pages"))));
			lines = app.Show();
			Assert.Equal("Username = Local Administrator (root)", Line(lines, "Username").Trim());
			Assert.Equal("IsConnected = True", Line(lines, "IsConnected").Trim());
			Assert.Equal("IsLogoutVisible = True", Line(lines, "IsLogoutVisible").Trim());
			Assert.Equal("CustomLink: Print help", Line(lines, "CustomLink").Trim());
			Assert.Matches(@"^AccountTable: Credit balance \.+ EUR \d+\.\d\d; Monthly pages Total pages \.+ \d+$", Line(lines, "AccountTable").Trim());
			app.Drain();
			app.Do("click CustomLink");
			Assert.NotNull(app.WaitFor("workspace opens: https://help.example/print"));
			server.Drain();
			// Named by its action, as Hand finds controls that have no outlet.
			app.Do("click RefreshClicked:");
			Assert.NotNull(server.WaitFor(l => l.Contains("GET /api/v3/users/1/accounts/quota/balance")));
		}

		/// <summary>
		/// Prints the front target with Hand.Show and catches the printed lines by subscribing to
		/// Screen.Printed only for that one call.
		/// </summary>
		bool Hand(Func<string, bool> match)
		{
			var lines = new List<string>();
			Action<string> add = lines.Add;
			Foundation.Screen.Printed += add;
			AppKit.Hand.Show(NSApplication.SharedApplication.FrontTarget);
			Foundation.Screen.Printed -= add;
			return lines.Any(match);
		}

		[Fact]
		public void LogoutClearsTheStoredLoginEndsTheSessionAndCloses()
		{
			LogInRoot();
			var stored = LoginTests.CredentialsFile;
			// A stored login written on purpose, so the test can check that logout deletes it.
			File.WriteAllText(stored, "{\"User\":\"root\"}");
			ShowUserInfo();
			Assert.Contains("IsLogoutVisible = True", app.Show().Select(l => l.Trim()));
			app.Drain();
			app.Do("click LogoutClicked:");
			Assert.NotNull(app.WaitFor("popover closed: UserInfoViewController"));
			Assert.Null(SessionManager.UserSession);
			Assert.False(File.Exists(stored));
			Assert.False(UniversalSettings.HasUserAuthenticationInfo);
		}

		[Fact]
		public void IconFlashesAndJobsShowWhileJobsWaitAndTheSessionEndDeletesThem()
		{
			LogInRoot();
			// Makes the server hold a job for root, which the program must pick up.
			server.Command("job root 1 FlashDoc 1");
			Assert.True(app.Until(() => JobManager.JobCount > 0));
			Assert.True(app.Until(() => NSStatusBar.SystemStatusBar.Icon.Button.Image.Name == "branoTor_alert"));
			Assert.True(app.Get(() => new UserInfoViewController(SessionManager.CurrentSession.User).IsJobsVisible));
			// Logging out with a job held must delete it on the server too, as the "jobs" command
			// then confirms.
			SessionManager.UserSession.Logout(); // off the main thread, as JobsTests logs out with jobs held
			Assert.True(app.Until(() => JobManager.JobCount == 0));
			Assert.Equal("no held jobs", server.Command("jobs"));
			Assert.True(app.Until(() => NSStatusBar.SystemStatusBar.Icon.Button.Image.Name == "branoTor.png"));
		}

		[Fact]
		public void OpenLogOpensTheLogFileAndAboutAndSettingsOpenTheirPopovers()
		{
			ShowUserInfo();
			app.Do("click OpenLogClicked:");
			var opened = app.WaitFor(l => l.StartsWith("workspace opens: "));
			// The log path comes from the settings, and the file must exist when it is opened.
			Assert.Equal("workspace opens: " + UniversalSettings.LogFilePath, opened);
			Assert.True(File.Exists(UniversalSettings.LogFilePath));
			app.Do("click AboutClicked:");
			Assert.NotNull(app.WaitFor("popover shown: AboutViewController"));
			var lines = app.Show().Select(l => l.Trim()).ToList();
			Assert.Contains("AppTitleText: SmartJobManager", lines);
			Assert.Contains("AppVersionText: Version 9.0.1", lines);
			Assert.Contains("AppCopyrightText: Copyright © FennoNo", lines);
			// The icon closes the About popover before the user info is opened again.
			app.Do("icon");
			ShowUserInfo();
			app.Do("click SettingsClicked:");
			Assert.NotNull(app.WaitFor("popover shown: SettingsViewController"));
			app.Do("click CancelClicked:");
			Assert.NotNull(app.WaitFor("popover closed: SettingsViewController"));
		}

		[Fact]
		public void SettingsShowsTheSettingsRefusesABadPortAndSaveStoresThemAndReconnects()
		{
			ShowUserInfo();
			app.Do("click SettingsClicked:");
			Assert.NotNull(app.WaitFor("popover shown: SettingsViewController"));
			try
			{
				var lines = app.Show().Select(l => l.Trim()).ToList();
				Assert.Contains($"ServerPortText: {server.Port}", lines);
				Assert.Contains("PinCheck: [x] PIN", lines);
				Assert.Contains("AuthMethod: Authentication [User list|Authentication|Machine session]", lines);
				Assert.Contains("SwitchServersCheck: [ ] Switch servers", lines);
				// Row 0 of the method disables the three check boxes and shows them checked. Row 1
				// enables them again.
				app.Do("select AuthMethod 0");
				Assert.Equal(3, app.Show().Count(l => l.Contains("Check (disabled): [x]")));
				app.Do("select AuthMethod 1");
				Assert.DoesNotContain(app.Show(), l => l.Contains("(disabled)"));
				// The port field drops the letter and keeps "1".
				app.Do("type ServerPortText 1a");
				Assert.Contains("ServerPortText: 1", app.Show().Select(l => l.Trim()));
				// With no text the field is emptied, and Save must then show an error alert.
				app.Do("type ServerPortText");
				app.Do("click SaveClicked:");
				Assert.StartsWith("alert: Error while saving the settings: The settings could not be saved:", app.WaitFor(l => l.StartsWith("alert: ")));
				app.Do($"type ServerPortText {server.Port}");
				app.Do("check PinCheck");
				app.Do("check RememberMeCheck");
				server.Drain();
				app.Do("click SaveClicked:");
				Assert.NotNull(app.WaitFor("popover closed: SettingsViewController"));
				Assert.NotNull(server.WaitFor(l => l.Contains("GET /api/v3/server/config")));
				Assert.True(app.Until(() => SessionManager.IsConnected));
				// The saved mode, the PIN and card flags, remember-me and the port, read back from
				// the stored settings.
				Assert.Equal((UniversalSettings.AuthenticationModes.Authentication, false, true, false, server.Port),
					(UniversalSettings.AuthenticationType, UniversalSettings.HasAuthenticationByPin, UniversalSettings.HasAuthenticationByCard, UniversalSettings.RememberMeOption, UniversalSettings.Port));
			}
			finally
			{
				server.UseSettings();
				app.Run(() => FennoNo.SmartJobManager.Mac.Control.MenuBarIcon.CurrentMenuBarIcon.HidePopover());
			}
		}

		/// <summary>Switching servers on in the settings and saving connects to the server of the CSV entry for this
		/// machine's address, as a start with those settings does.</summary>
		[Fact]
		public void SavingWithSwitchServersOnConnectsToTheServerOfTheCsvEntry()
		{
			// A /32 entry for this machine's first address that points at the test server. The
			// typed address localhost with port 1 can connect only if the CSV entry is used.
			var csv = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "servers.csv");
			File.WriteAllText(csv, $"subnet,server,port\n{NetworkManager.IpAddresses.First()}/32,{server.Address},{server.Port}\n");
			ShowUserInfo();
			app.Do("click SettingsClicked:");
			Assert.NotNull(app.WaitFor("popover shown: SettingsViewController"));
			try
			{
				app.Do("type ServerAddressText localhost");
				app.Do("type ServerPortText 1");
				app.Do($"type AlterServerFileText {csv}");
				app.Do("check SwitchServersCheck");
				server.Drain();
				app.Do("click SaveClicked:");
				Assert.NotNull(server.WaitFor(l => l.Contains("GET /api/v3/server/config")));
				Assert.True(app.Until(() => SessionManager.IsConnected));
			}
			finally
			{
				server.UseSettings();
				app.Run(() => FennoNo.SmartJobManager.Mac.Control.MenuBarIcon.CurrentMenuBarIcon.HidePopover());
				// the settings popover keeps what was typed: a new one shows the settings restored above
				app.Run(() => SettingsViewController.Instance.Dispose());
			}
		}

		/// <summary>Starts the built program with the alternate-server switch on: the CSV entry for this machine's
		/// address names the server it connects to. Then Quit ends it.</summary>
		[Fact]
		public void ServerChosenBySubnetFromTheStartAndQuitEndsTheProgram()
		{
			// A fresh home folder holds an encrypted CSV, where the first entry cannot match this
			// machine, and a settings plist that turns the switch on with a localhost server on
			// port 1.
			var address = NetworkManager.IpAddresses.First();
			var home = Directory.CreateTempSubdirectory("sjm-info-").FullName;
			var csv = Path.Combine(home, "servers.csv");
			File.WriteAllText(csv, $"subnet,server,port\n203.0.113.0/24,localhost,2\n{address}/32,{server.Address},{server.Port}\n".EncryptAes(UniversalSettings.Entropy));
			Directory.CreateDirectory(Path.Combine(home, "Library", "Preferences"));
			File.WriteAllText(Path.Combine(home, "Library", "Preferences", "cz.fennono.velrenia.settings.plist"), $@"<?xml version=""1.0"" encoding=""UTF-8""?>
<plist version=""1.0""><dict><key>SetupFennoNoAddress</key><string>localhost</string><key>SetupPort</key><integer>1</integer>
<key>RememberMe</key><integer>0</integer><key>AlterServer</key><integer>1</integer><key>AlterServerCsvFile</key><string>{csv}</string>
<key>SetupSsl</key><integer>0</integer><key>SetupLoginType</key><string>u</string><key>SetupAuthenticationType</key><integer>1</integer></dict></plist>");
			// Runs the built program from the test assembly's folder, with its input and output
			// redirected so that Hand reads the commands written to it.
			var start = new ProcessStartInfo("dotnet") { ArgumentList = { "SmartJobManager.dll" }, WorkingDirectory = Path.GetDirectoryName(typeof(AppDelegate).Assembly.Location), RedirectStandardInput = true, RedirectStandardOutput = true };
			start.Environment["HOME"] = home;
			using var program = Process.Start(start);
			try
			{
				program.StandardInput.WriteLine("icon"); // a popover shown while disconnected connects
				var log = Path.Combine(home, "Library/logs/VELRENIA/DesktopClient.log");
				var connected = $"Successfully connected to sever https://{server.Address}:{server.Port}";
				// Polls the program's log every 100 ms, up to 400 times, for the line saying it
				// connected to the test server.
				for (var i = 0; i < 400 && !(File.Exists(log) && File.ReadAllText(log).Contains(connected)); i++)
					Thread.Sleep(100);
				Assert.Contains(connected, File.ReadAllText(log));
				program.StandardInput.WriteLine("click QuitClicked:");
				// Quit must end the program within 15000 ms. Its output must show that the popover
				// was opened.
				Assert.True(program.WaitForExit(15000));
				Assert.Contains("popover shown: UserInfoViewController", program.StandardOutput.ReadToEnd());
			}
			finally
			{
				// Kills the program if it is still running, so no other process keeps the user's
				// keep-alives.
				if (!program.HasExited)
					program.Kill();
				// the stand-in server sends a user's packets to the last sender: this program's keep-alive takes them back
				server.Drain();
				FennoNo.SmartJobManager.Library.UdpCaller.UdpClientHandler.Client.KeepAlive(Environment.UserName);
				server.WaitFor(l => l.StartsWith("udp ") && l.Contains($"user '{Environment.UserName}'"));
			}
		}
	}
}
