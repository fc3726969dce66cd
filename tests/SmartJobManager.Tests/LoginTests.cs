/*
 * Drives login through the running program: OpenLogin connects, hides any popover, clicks the icon
 * and the user-info popover's Login link, and returns the login controller that is then in front.
 * Tests type and click through TestApp commands, then wait with Expect or Until for the line the
 * program prints or for the state to change. SessionManager, UniversalSettings, the credentials
 * file and the API caller are static and shared by every test. So each UI test ends in CleanUp
 * inside a finally block, and any swapped caller is put back there too. The settings-only tests
 * call UseSettings with their values and read UniversalSettings directly.
 */
using System.Reflection;
using AppKit;
using FennoNo.SmartJobManager.Library;
using FennoNo.SmartJobManager.Library.ApiCaller;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Library.Notification;
using FennoNo.SmartJobManager.Library.Session;
using FennoNo.SmartJobManager.Mac;
using FennoNo.SmartJobManager.Mac.Control;
using Foundation;
using Newtonsoft.Json;
using Xunit;

namespace SmartJobManager.Tests
{
	/// <summary>The login popover: credentials, user list, remember me, session timeout.</summary>
	public class LoginTests
	{
		/// <summary>
		/// File of the remembered credentials under HOME; tests check whether it exists to see
		/// whether remember me stored or cleared them, and CleanUp deletes it.
		/// </summary>
		internal static string CredentialsFile => Path.Combine(Environment.GetEnvironmentVariable("HOME"), "com.fennono.smart-job-manager.usersettings.plist");

		/// <summary>Opens the login popover from the user-info popover's Login link.</summary>
		static LoginViewController OpenLogin(TestApp app)
		{
			Connect(app);
			app.Run(() => MenuBarIcon.CurrentMenuBarIcon.HidePopover()); // a click on the icon hides a popover still shown
			app.Drain();
			// Here the icon is expected to show the user-info popover, not the login popover, so
			// the Login link is clicked to reach the login.
			app.Do("icon");
			Expect(app, "popover shown: UserInfoViewController");
			app.Do("click LoginClicked:");
			Expect(app, "popover shown: LoginViewController");
			// FrontTarget is read on the main thread through app.Get; the cast throws if another
			// controller is in front.
			return app.Get(() => (LoginViewController)NSApplication.SharedApplication.FrontTarget);
		}

		/// <summary>Waits for a printed line; on failure tells what was printed instead.</summary>
		static void Expect(TestApp app, string line, int seconds = 15)
		{
			// Every line the wait looks at is kept so the failure message can list them; WaitFor
			// returns null when the time runs out.
			var seen = new List<string>();
			Assert.True(app.WaitFor(l => { seen.Add(l); return l == line; }, seconds) != null, line + " not among:\n" + string.Join("\n", seen));
		}

		/// <summary>Waits for the login popover to close and ShowLogin to give the icon back its user-info popover.</summary>
		static void Closed(TestApp app, int seconds = 15)
		{
			Expect(app, "popover closed: LoginViewController", seconds);
			LoginLeft(app);
		}

		/// <summary>Waits for ShowLogin to see the login closed and give the icon back the action it had before.</summary>
		static void LoginLeft(TestApp app)
		{
			// While the login is shown, the icon's private action is a method declared on
			// MenuBarIcon; once ShowLogin restores the earlier action, the declaring type is
			// another class.
			var action = typeof(MenuBarIcon).GetField("_popoverShowAction", BindingFlags.Instance | BindingFlags.NonPublic);
			Assert.True(app.Until(() => ((Action)action.GetValue(MenuBarIcon.CurrentMenuBarIcon)).Method.DeclaringType != typeof(MenuBarIcon)));
		}

		/// <summary>Connects as the first popover would, unless connected.</summary>
		static void Connect(TestApp app)
		{
			if (!SessionManager.IsConnected)
				SessionManager.Connect().Wait();
			// Until waits up to 30 seconds for the connection, whether it was made here or already
			// under way.
			Assert.True(app.Until(() => SessionManager.IsConnected, 30));
		}

		/// <summary>Leaves the program logged out, without remembered credentials, at the default settings.</summary>
		static void CleanUp(TestApp app, LoginViewController login = null)
		{
			// Close is private and is invoked on the main thread, and only when a controller was
			// opened and is still not closed.
			if (login != null && !LoginViewController.IsClosed)
				app.Run(() => typeof(LoginViewController).GetMethod("Close", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(login, null));
			SessionManager.UserSession?.Logout(); // off the main thread, as JobsTests logs out
			LoginLeft(app);
			// File.Delete does nothing when the file is absent, so tests that never wrote it can
			// share this step.
			File.Delete(CredentialsFile);
			TestServer.Instance.UseSettings();
		}

		/// <summary>The card field sends its action when typed into; the other modes log in by the Login button.</summary>
		[Theory]
		[InlineData("LoginByPasswordClick:", "UserNameTextBox alice", "PasswordTextBox alice1", "LoginButton")]
		[InlineData("LoginByPinClick:", "PasswordTextBox 1234", null, "LoginButton")]
		[InlineData("LoginByCardClick:", null, null, "CardTextBox CA000002")]
		public void GoodCredentialMakesAUserSession(string mode, string first, string second, string last)
		{
			var server = TestServer.Instance;
			var app = TestApp.Instance;
			var changes = 0;
			// Counts SessionChanged raises; it is subscribed after OpenLogin, so the connect made
			// there does not count.
			EventHandler changed = (s, e) => changes++;
			var login = OpenLogin(app);
			try
			{
				SessionManager.SessionChanged += changed;
				app.Do("click " + mode);
				foreach (var line in new[] { first, second }.Where(l => l != null))
					app.Do("type " + line);
				// Item 1 of the dropdown gives the five-minute timeout asserted below.
				app.Do("select LoginTimeDropdown 1");
				server.Drain();
				// For the card row this becomes "type CardTextBox CA000002"; for the others,
				// "click LoginButton".
				app.Do((last.StartsWith("CardTextBox") ? "type " : "click ") + last);
				Expect(app, "popover closed: LoginViewController");
				Assert.True(LoginViewController.IsClosed);
				Assert.Equal("alice", app.Get(() => SessionManager.UserSession?.User.Username));
				Assert.Equal(TimeSpan.FromMinutes(5), SessionManager.UserSession.SessionTimeout);
				Assert.NotEmpty(SessionManager.UserSession.User.Balances);
				Assert.True(changes > 0);
				// The server logs a UDP line naming the user who logged in.
				Assert.NotNull(server.WaitFor(l => l.StartsWith("udp ") && l.Contains("user 'alice'")));
				// Without remember me, no credentials are written.
				Assert.False(File.Exists(CredentialsFile));
			}
			finally
			{
				SessionManager.SessionChanged -= changed;
				CleanUp(app, login);
			}
		}

		/// <summary>
		/// Type 1 rows use a login mode with wrong, empty or unknown input; the type 0 row shows
		/// the user list and clicks Login with no user picked.
		/// </summary>
		[Theory]
		[InlineData(1, "LoginByPasswordClick:", "UserNameTextBox alice", "PasswordTextBox wrong", "LoginButton")]
		[InlineData(1, "LoginByPasswordClick:", null, null, "LoginButton")]
		[InlineData(1, "LoginByPinClick:", "PasswordTextBox 9999", null, "LoginButton")]
		[InlineData(1, "LoginByCardClick:", "CardTextBox CA999999", null, null)]
		[InlineData(0, null, null, null, "LoginButton")]
		public void BadCredentialOrNoUserPickedShowsLoginFailed(int authenticationType, string mode, string first, string second, string button)
		{
			var app = TestApp.Instance;
			// The authentication type is set before OpenLogin, so the popover is built for it.
			TestServer.Instance.UseSettings(authenticationType);
			var login = OpenLogin(app);
			try
			{
				foreach (var line in new[] { mode, first, second }.Where(l => l != null))
					app.Do((line.EndsWith(":") ? "click " : "type ") + line);
				if (button != null)
					app.Do("click " + button);
				Assert.True(app.Until(() => login.Model.ShowLoginFailed));
				Assert.False(LoginViewController.IsClosed);
				Assert.Same(login, app.Get(() => NSApplication.SharedApplication.FrontTarget));
				Assert.Null(SessionManager.UserSession);
				// The failure message is expected to clear by itself within 10 seconds, with
				// loading over.
				Assert.True(app.Until(() => !login.Model.ShowLoginFailed && !login.Model.IsLoading, 10));
			}
			finally
			{
				CleanUp(app, login);
			}
		}

		[Fact]
		public void UserListNarrowsBySearchAndLogsInThePickedUser()
		{
			var app = TestApp.Instance;
			TestServer.Instance.UseSettings(0);
			TestServer.Instance.Drain();
			var login = OpenLogin(app);
			try
			{
				// AwakeFromNib and ViewWillAppear both load the list, each into a data source of its own
				for (var load = 0; load < 2; load++)
					Assert.NotNull(TestServer.Instance.WaitFor(l => l.Contains("/users?start=0")));
				// The table is read through key-value coding on the main thread.
				var table = app.Get(() => (NSTableView)login.ValueForKey(new NSString("UserTable")));
				Assert.True(app.Until(() => table.Text.Contains("alice") && table.Text.Contains("carol")));
				app.Do("type UsersSearchField car");
				Assert.True(app.Until(() => !table.Text.Contains("alice")));
				Assert.Contains("carol", app.Get(() => table.Text));
				app.Do("select UserTable 0");
				app.Do("select LoginTimeDropdown 1");
				app.Do("click LoginButton");
				Expect(app, "popover closed: LoginViewController");
				Assert.Equal("carol", app.Get(() => SessionManager.UserSession?.User.Username));
			}
			finally
			{
				CleanUp(app, login);
			}
		}

		[Fact]
		public void RememberMeStoresTheCredentialsLogsInFromThemAndLogoutClearsThem()
		{
			var server = TestServer.Instance;
			var app = TestApp.Instance;
			var login = OpenLogin(app);
			try
			{
				app.Do("type UserNameTextBox alice");
				app.Do("type PasswordTextBox alice1");
				app.Do("click LoginButton");
				Closed(app);
				Assert.True(File.Exists(CredentialsFile));
				// The file exists but does not hold the password as typed.
				Assert.DoesNotContain("alice1", File.ReadAllText(CredentialsFile));
				// A remember-me login has a zero timeout here, not the dropdown's five minutes.
				Assert.Equal(TimeSpan.Zero, SessionManager.UserSession.SessionTimeout);

				// The next start: no session, the settings read again; opening the user info logs in from the file.
				app.Run(() => SessionManager.UserSession.Logout());
				// Settings are read again as at a start, so the icon finds the stored credentials.
				server.UseSettings();
				app.Drain();
				app.Do("icon");
				Expect(app, "popover shown: LoginViewController");
				Closed(app);
				Assert.Equal("alice", app.Get(() => SessionManager.UserSession?.User.Username));
				// A login made from the file gets an eight-hour timeout.
				Assert.Equal(TimeSpan.FromHours(8), SessionManager.UserSession.SessionTimeout);

				// The connection comes back while the user info is open.
				app.Do("icon");
				Expect(app, "popover shown: UserInfoViewController");
				// Disconnecting ends the user session at once; reconnecting logs in from the file
				// again, and that login's popover opens and closes, hence the 30-second wait.
				SessionManager.Disconnect();
				Assert.Null(SessionManager.UserSession);
				app.Drain();
				SessionManager.Connect().Wait();
				Closed(app, 30);
				Assert.Equal("alice", app.Get(() => SessionManager.UserSession?.User.Username));

				app.Do("icon");
				Expect(app, "popover shown: UserInfoViewController");
				app.Do("click LogoutClicked:");
				Assert.Null(SessionManager.UserSession);
				// Logging out deletes the stored credentials.
				Assert.False(File.Exists(CredentialsFile));
			}
			finally
			{
				CleanUp(app, login);
			}
		}

		/// <summary>A remembered login that fails because the server is out of reach keeps the credentials; one the server
		/// refuses clears them.</summary>
		[Theory]
		[InlineData("alice1", true, true)]
		[InlineData("wrong", false, false)]
		public void AFailedRememberedLoginClearsTheCredentialsOnlyWhenRefused(string password, bool unreachable, bool kept)
		{
			var app = TestApp.Instance;
			Connect(app);
			// Password encrypted with the program's entropy, as the file holds it; the row's
			// password decides whether the server accepts it.
			File.WriteAllText(CredentialsFile, JsonConvert.SerializeObject(new AuthInfo { User = "alice", Pwd = password.EncryptAes(UniversalSettings.Entropy) }));
			TestServer.Instance.UseSettings();
			var field = typeof(ApiCallerAccessor).GetField("_caller", BindingFlags.Static | BindingFlags.NonPublic);
			var caller = ApiCallerAccessor.Caller;
			LoginViewController login = null;
			try
			{
				if (unreachable)
					field.SetValue(null, new FennoNoApiCaller($"https://{TestServer.Instance.Address}:1", "/api/v2/"));
				app.Run(() => MenuBarIcon.CurrentMenuBarIcon.HidePopover());
				app.Drain();
				app.Do("icon");
				Expect(app, "popover shown: LoginViewController");
				login = app.Get(() => (LoginViewController)NSApplication.SharedApplication.FrontTarget);
				Assert.True(app.Until(() => login.Model.ShowLoginFailed));
				// Unreachable keeps the file, a refused password removes it.
				Assert.Equal(kept, File.Exists(CredentialsFile));
				Assert.True(app.Until(() => !login.Model.ShowLoginFailed && !login.Model.IsLoading, 10));
			}
			finally
			{
				field.SetValue(null, caller);
				CleanUp(app, login);
			}
		}

		[Fact]
		public void SessionTimeoutEndsTheSession()
		{
			var app = TestApp.Instance;
			Connect(app);
			// Uses the machine session's user, so no login request is needed.
			var root = app.Get(() => SessionManager.MachineSession.User);
			var ended = 0;
			EventHandler changed = (s, e) => { if (SessionManager.UserSession == null) ended++; };
			try
			{
				// A two-second timeout; the handler is added after the session exists, so only its
				// end is counted, exactly once.
				app.Run(() => SessionManager.CreateUserSession(root, TimeSpan.FromSeconds(2)));
				SessionManager.SessionChanged += changed;
				Assert.NotNull(SessionManager.UserSession);
				Assert.True(app.Until(() => SessionManager.UserSession == null, 10));
				Assert.Equal(1, ended);
				// Ending the session leaves no held job.
				Assert.Equal(0, JobManager.JobCount);
				new UserSession(root).Dispose(); // a session made by the one-argument constructor has no timers to stop
			}
			finally
			{
				SessionManager.SessionChanged -= changed;
				CleanUp(app);
			}
		}

		/// <summary>
		/// With type 1, "puc" turns on all three methods, "pc" pin and card, "c" only card; types 0
		/// and 2 turn all three off whatever the letters.
		/// </summary>
		[Theory]
		[InlineData(1, "puc", true, true, true)]
		[InlineData(1, "pc", false, true, true)]
		[InlineData(1, "c", false, false, true)]
		[InlineData(0, "puc", false, false, false)]
		[InlineData(2, "puc", false, false, false)]
		public void LoginTypesFollowTheAuthenticationTypeAndLetters(int authenticationType, string letters, bool password, bool pin, bool card)
		{
			TestServer.Instance.UseSettings(authenticationType, letters);
			try
			{
				Assert.Equal(password, UniversalSettings.HasAuthenticationByUserAndPassword);
				Assert.Equal(pin, UniversalSettings.HasAuthenticationByPin);
				Assert.Equal(card, UniversalSettings.HasAuthenticationByCard);
				// The user list shows only for authentication type 0.
				Assert.Equal(authenticationType == 0, new FennoNo.SmartJobManager.Mac.ViewModels.LoginModel().ShowUserList);
			}
			finally
			{
				TestServer.Instance.UseSettings();
			}
		}

		/// <summary>An empty settings file leaves no settings: no remembered login, whether its file is there or not.</summary>
		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void NoSettingsMeansNoRememberedLogin(bool credentialsFile)
		{
			if (credentialsFile)
				File.WriteAllText(CredentialsFile, "{\"User\":\"alice\"}");
			TestServer.Instance.UseSettings();
			// An empty preferences file replaces the settings.
			File.WriteAllText(Path.Combine(Environment.GetEnvironmentVariable("HOME"), "Library", "Preferences", "cz.fennono.velrenia.settings.plist"), "");
			// Clearing the cached settings makes the next read load the empty file.
			typeof(UniversalSettings).GetField("_loadedSettings", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
			try
			{
				Assert.False(UniversalSettings.HasUserAuthenticationInfo);
			}
			finally
			{
				File.Delete(CredentialsFile);
				TestServer.Instance.UseSettings();
			}
		}

		/// <summary>
		/// Type 1 with remember me loads the credentials and reset deletes the file; without
		/// remember me they still load but the file survives reset; type 2 loads nothing and keeps
		/// the file.
		/// </summary>
		[Theory]
		[InlineData(1, 1, true, false)]
		[InlineData(1, 0, true, true)]
		[InlineData(2, 1, false, true)]
		public void RememberedCredentialsFileRoundTrip(int authenticationType, int rememberMe, bool loaded, bool keptOnReset)
		{
			var stored = new AuthInfo { User = "alice", Pwd = "alice1".EncryptAes(UniversalSettings.Entropy), Pin = "1234".EncryptAes(UniversalSettings.Entropy) };
			File.WriteAllText(CredentialsFile, JsonConvert.SerializeObject(stored));
			TestServer.Instance.UseSettings(authenticationType, rememberMe: rememberMe);
			try
			{
				Assert.Equal(loaded, UniversalSettings.HasUserAuthenticationInfo);
				if (loaded)
				{
					// Loading returns the password and pin decrypted.
					Assert.Equal(("alice", "alice1", "1234"), (UniversalSettings.UserAuthenticationInfo.User, UniversalSettings.UserAuthenticationInfo.Pwd, UniversalSettings.UserAuthenticationInfo.Pin));
				}
				UniversalSettings.ResetUserAuthInfoSettings();
				Assert.Equal(keptOnReset, File.Exists(CredentialsFile));
			}
			finally
			{
				File.Delete(CredentialsFile);
				TestServer.Instance.UseSettings();
			}
		}
	}
}
