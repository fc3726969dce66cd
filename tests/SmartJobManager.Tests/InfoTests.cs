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
	public class InfoTests
	{
		readonly TestServer server = TestServer.Instance;
		readonly TestApp app = TestApp.Instance;

		/// <summary>Logs root in as the login popover does (validated on the server, a session of five minutes).</summary>
		void LogInRoot()
		{
			Assert.True(app.Until(() => SessionManager.IsConnected, 40));
			var user = ApiCallerAccessor.Caller.ValidateUser(new AuthInfo { User = "root", Pwd = "root" }).GetAwaiter().GetResult();
			app.Run(() => SessionManager.CreateUserSession(user, TimeSpan.FromMinutes(5)));
		}

		void ShowUserInfo()
		{
			app.Drain();
			app.Do("icon");
			Assert.NotNull(app.WaitFor("popover shown: UserInfoViewController"));
		}

		void Close()
		{
			app.Run(() => SessionManager.UserSession?.Logout());
			app.Run(() => FennoNo.SmartJobManager.Mac.Control.MenuBarIcon.CurrentMenuBarIcon.HidePopover());
		}

		static string Line(List<string> lines, string start) => lines.FirstOrDefault(l => l.TrimStart().StartsWith(start));

		[Fact]
		public void ShowsTheUserTheServerLinkAndTheBalancesFetchedOnOpenAndOnRefresh()
		{
			ShowUserInfo();
			var lines = app.Show();
			Assert.Equal("Username = PleaseLogin", Line(lines, "Username").Trim());
			app.Do("icon");
			LogInRoot();
			try
			{
				server.Drain();
				ShowUserInfo();
				Assert.NotNull(server.WaitFor(l => l.Contains("GET /api/v3/users/1/accounts/quota/balance")));
				Assert.True(app.Until(() => Hand(l => l.Contains("AccountTable: ") && l.Contains("Monthly pages"))));
				lines = app.Show();
				Assert.Equal("Username = Local Administrator (root)", Line(lines, "Username").Trim());
				Assert.Equal("IsConnected = True", Line(lines, "IsConnected").Trim());
				Assert.Equal("IsLogoutVisible = True", Line(lines, "IsLogoutVisible").Trim());
				Assert.Equal("CustomLink: Print help", Line(lines, "CustomLink").Trim());
				Assert.Matches(@"AccountTable: CreditBalance \| \.+ \| EUR \d+\.\d\d; Monthly pages \| TotalPages \| \.+ \| \d+", Line(lines, "AccountTable").Trim());
				app.Drain();
				app.Do("click CustomLink");
				Assert.NotNull(app.WaitFor("workspace opens: https://help.example/print"));
				server.Drain();
				app.Do("click RefreshClicked:");
				Assert.NotNull(server.WaitFor(l => l.Contains("GET /api/v3/users/1/accounts/quota/balance")));
			}
			finally { Close(); }
		}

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
		public void LogoutClearsTheStoredLoginEndsTheSessionDeletesItsJobsAndCloses()
		{
			LogInRoot();
			var stored = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "com.fennono.smart-job-manager.usersettings.plist");
			File.WriteAllText(stored, "{\"User\":\"root\"}");
			server.Command("job root 1 LogoutDoc 1");
			Assert.True(app.Until(() => JobManager.JobCount > 0));
			Assert.True(app.Until(() => NSStatusBar.SystemStatusBar.Icon.Button.Image.Name == "branoTor_alert", 5));
			app.Run(() => FennoNo.SmartJobManager.Mac.Control.MenuBarIcon.CurrentMenuBarIcon.HidePopover());
			ShowUserInfo();
			Assert.Contains("IsJobsVisible = True", app.Show().Select(l => l.Trim()));
			app.Drain();
			app.Do("click LogoutClicked:");
			Assert.NotNull(app.WaitFor("popover closed: UserInfoViewController"));
			Assert.Null(SessionManager.UserSession);
			Assert.False(File.Exists(stored));
			Assert.True(app.Until(() => JobManager.JobCount == 0));
			Assert.Equal("no held jobs", server.Command("jobs"));
			Assert.True(app.Until(() => NSStatusBar.SystemStatusBar.Icon.Button.Image.Name == "branoTor.png", 5));
		}

		[Fact]
		public void OpenLogOpensTheLogFileAndAboutAndSettingsOpenTheirPopovers()
		{
			ShowUserInfo();
			app.Do("click OpenLogClicked:");
			var opened = app.WaitFor(l => l.StartsWith("workspace opens: "));
			Assert.Equal("workspace opens: " + UniversalSettings.LogFilePath, opened);
			Assert.True(File.Exists(UniversalSettings.LogFilePath));
			app.Do("click AboutClicked:");
			Assert.NotNull(app.WaitFor("popover shown: AboutViewController"));
			var lines = app.Show().Select(l => l.Trim()).ToList();
			Assert.Contains("AppTitleText: SmartJobManager", lines);
			Assert.Contains("AppVersionText:  9.0.1", lines);
			Assert.Contains("AppCopyrightText: Copyright © FennoNo", lines);
			app.Do("icon");
			ShowUserInfo();
			app.Do("click SettingsClicked:");
			Assert.NotNull(app.WaitFor("popover shown: SettingsViewController"));
			app.Do("click CancelClicked:");
			Assert.NotNull(app.WaitFor("popover closed: SettingsViewController"));
		}

		[Fact]
		public void QuitEndsTheProgram()
		{
			var dir = Path.GetDirectoryName(typeof(AppDelegate).Assembly.Location);
			var home = Directory.CreateTempSubdirectory("sjm-quit-").FullName;
			var start = new ProcessStartInfo("dotnet") { ArgumentList = { "SmartJobManager.dll" }, WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true };
			start.Environment["HOME"] = home;
			using var program = Process.Start(start);
			Assert.Equal("menu-bar icon set up", program.StandardOutput.ReadLine());
			program.StandardInput.WriteLine("icon");
			Assert.Equal("popover shown: UserInfoViewController", program.StandardOutput.ReadLine());
			program.StandardInput.WriteLine("click QuitClicked:");
			Assert.True(program.WaitForExit(15000));
		}
	}
}
