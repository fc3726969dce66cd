/*
 * Tests connecting to the print server, the heartbeat and the server's UDP packets, run against
 * the test server and the test app. Each test drives SessionManager directly or through the app's
 * menu-bar icon. It then checks the HTTP requests the server logged, the connection state, the
 * icon image or the notifications printed. Private members are reached by reflection:
 * SessionManager's two timers, the cached client version, and the UDP socket whose local port
 * receives packets forged as the server's. Dispose runs after every test and puts back what the
 * tests change, because the server and app instances are shared.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using AppKit;
using FennoNo.SmartJobManager.Library;
using FennoNo.SmartJobManager.Library.ApiCaller;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Library.Notification;
using FennoNo.SmartJobManager.Library.Session;
using FennoNo.SmartJobManager.Library.UdpCaller;
using FennoNo.SmartJobManager.Mac.Control;
using Xunit;

namespace SmartJobManager.Tests
{
	/// <summary>Connecting to the print server, the heartbeat and the server's packets, against the stand-in.</summary>
	public class ConnectionTests : IDisposable
	{
		/// <summary>
		/// Both are shared single instances, so anything a test changes carries over to the next
		/// test unless Dispose undoes it.
		/// </summary>
		readonly TestServer server = TestServer.Instance;
		readonly TestApp app = TestApp.Instance;

		/// <summary>Leaves the program connected in the default mode, nobody logged in, timers and server as found.</summary>
		public void Dispose()
		{
			// Some tests shorten these intervals. Stopping the retry timer keeps a pending
			// reconnect from firing inside the next test.
			Timer("connectionCheckerTimer").Interval = 60000;
			Timer("reconnectionTimer").Interval = 30000;
			Timer("reconnectionTimer").Stop();
			// Null when nobody is logged in. Logout is called here off the main thread.
			SessionManager.UserSession?.Logout();
			// Puts the server back to answering pings and reporting a compatible version, as most
			// tests expect.
			server.Command("unmute");
			server.Command("version 11.0.0");
			ClientVersion(null);
			// Ends connected in mode 1. Reconnect asserts that the connect succeeded, so a server
			// left broken fails here.
			Reconnect();
			app.Run(() => MenuBarIcon.CurrentMenuBarIcon.HidePopover());
		}

		// Clicks the menu-bar icon with no popover open.
		void ClickIcon()
		{
			// Hiding first makes the click open the popover rather than close one already open.
			// Draining drops older output, so waits only see lines printed after the click.
			app.Run(() => MenuBarIcon.CurrentMenuBarIcon.HidePopover());
			app.Drain();
			app.Do("icon");
		}

		// Other programs on this machine send keep-alives as the same user: the stand-in sends to the last one seen.
		string Command(string line)
		{
			// Drains the server log so the wait below only matches the keep-alive sent next. The
			// wait makes sure the server has recorded this process before the command sends it
			// packets.
			server.Drain();
			UdpClientHandler.Client.KeepAlive(Environment.UserName);
			server.WaitFor(l => l.StartsWith("udp ") && l.Contains($"user '{Environment.UserName}'"));
			return server.Command(line);
		}

		/// <summary>
		/// Disconnecting first makes the new settings take effect on the next connect. Wait blocks
		/// until Connect's task has finished.
		/// </summary>
		void Reconnect(int mode = 1)
		{
			SessionManager.Disconnect();
			server.UseSettings(mode);
			SessionManager.Connect().Wait();
			Assert.True(SessionManager.IsConnected);
		}

		/// <summary>
		/// Fetches the user from the API and blocks on Result until the call returns.
		/// </summary>
		static void LogIn(string username) =>
			SessionManager.CreateUserSession(ApiCallerAccessor.Caller.GetUser(username, false).Result, TimeSpan.Zero);

		// The checker (60 s) and the retry (30 s) timers of SessionManager, to run them on short intervals.
		static System.Timers.Timer Timer(string name) => (System.Timers.Timer)typeof(SessionManager)
			.GetProperty(name, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);

		// The client version read from Info.plist; null reads it again.
		static void ClientVersion(string version) => typeof(UniversalSettings)
			.GetField("_projectVersion", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, version == null ? null : new Version(version));

		/// <summary>Sends a packet as the server would (from its address) to the port the program's keep-alives come from.</summary>
		static void Send(int type, string user, string message = null)
		{
			// The program's own UDP client. Its local port is the one its keep-alives leave from,
			// so a reply must be aimed there.
			var socket = (UdpClient)typeof(UdpClientHandler).GetField("udpClient", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(UdpClientHandler.Client);
			var port = ((IPEndPoint)socket.Client.LocalEndPoint).Port;
			// Packet layout: four bytes of the type in machine byte order, then the UTF-8 user
			// name and a zero byte, then, if given, the message and another zero byte. For example
			// Send(8, "u") gives the type bytes followed by 'u' and 0.
			var bytes = BitConverter.GetBytes(type).Concat(Encoding.UTF8.GetBytes(user + "\0" + (message == null ? "" : message + "\0"))).ToArray();
			// Binding to the server's address on port 0 (any free port) makes the packet come from
			// the server's address.
			using var udp = new UdpClient(new IPEndPoint(IPAddress.Parse(TestServer.Instance.Address), 0));
			udp.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, port));
		}

		/// <summary>
		/// Collects notification lines until a wait returns null. It waits 2 for the first line and
		/// 1 for each later one, so repeats shown within that time are counted too.
		/// </summary>
		List<string> Notifications()
		{
			var shown = new List<string>();
			for (string line; (line = app.WaitFor(l => l.StartsWith("notification: "), shown.Count == 0 ? 2 : 1)) != null;)
				shown.Add(line);
			return shown;
		}

		/// <summary>
		/// Three ways for the code to start a connect from disconnected: a click on the icon, a
		/// server packet of type 2, or storing new settings.
		/// </summary>
		[Theory]
		[InlineData("icon")]
		[InlineData("RefreshJobs")]
		[InlineData("settings save")]
		public void ConnectsWhenTheCodeStartsIt(string start)
		{
			SessionManager.Disconnect();
			server.UseSettings();
			// Kept to check that connecting loaded a new queue list rather than keeping this one.
			var queues = SessionManager.Queues;
			server.Drain();
			app.Drain();
			if (start == "icon")
				ClickIcon();
			else if (start == "RefreshJobs")
				Send(2, Environment.UserName);
			else
				UniversalSettings.StoreSettingsForMac(new UniversalSettings { SetupFennoNoAddress = server.Address, SetupPort = server.Port,
					RememberMe = 1, AlterServerCsvFile = "", SetupLoginType = "puc", SetupAuthenticationType = 1 });
			Assert.True(app.Until(() => SessionManager.IsConnected));
			Assert.NotNull(server.WaitFor(l => l.Contains("GET /api/v3/server/config")));
			Assert.NotNull(server.WaitFor(l => l.Contains($"GET /api/v3/users/find?username={Environment.UserName}&")));
			Assert.NotNull(server.WaitFor(l => l.Contains("GET /api/v3/queues")));
			Assert.NotSame(queues, SessionManager.Queues);
			Assert.Equal(Environment.UserName, SessionManager.MachineSession.User.Username);
			// Only the type-2 packet path asks for the user's paused jobs.
			if (start == "RefreshJobs")
				Assert.NotNull(server.WaitFor(l => l.Contains($"GET /api/v3/jobs/paused?submitter={Environment.UserName}")));
			if (start == "icon")
			{
				Assert.NotNull(app.WaitFor("popover shown: UserInfoViewController"));
				Assert.Contains("  IsConnected = True", app.Show());
			}
		}

		[Fact]
		public void AnIncompatibleServerLeavesTheProgramDisconnectedWithTheVersionMessage()
		{
			// The server reports 10.4, below the version the client needs, so the connect the
			// popover starts must fail.
			SessionManager.Disconnect();
			server.Command("version 10.4");
			ClickIcon();
			Assert.NotNull(app.WaitFor("popover shown: UserInfoViewController"));
			Assert.True(app.Until(() => SessionManager.ServerCompatibility == ServerCompatibility.Version90LowerThanMinimum));
			var shown = app.Show();
			Assert.Contains("  LoginInfoDetails = This version of the program needs print server 11.0 or newer.", shown);
			Assert.Contains("  IsConnected = False", shown);
			Assert.False(SessionManager.IsConnected);
		}

		/// <summary>
		/// Rows, client against server version: 9.0.1 against 10.4 is too low and against 11.0
		/// compatible; 8.2.7 against 8.2 is too low and against 8.2.3 compatible; 9.1.0 against 8.0
		/// is compatible.
		/// </summary>
		[Theory]
		[InlineData("9.0.1", "10.4", ServerCompatibility.Version90LowerThanMinimum)]
		[InlineData("9.0.1", "11.0", ServerCompatibility.Compatible)]
		[InlineData("8.2.7", "8.2", ServerCompatibility.Version82LowerThanMinimum)]
		[InlineData("8.2.7", "8.2.3", ServerCompatibility.Compatible)]
		[InlineData("9.1.0", "8.0", ServerCompatibility.Compatible)]
		public void ServerVersionCompatibility(string client, string serverVersion, ServerCompatibility expected)
		{
			SessionManager.Disconnect();
			ClientVersion(client);
			server.Command("version " + serverVersion);
			SessionManager.Connect().Wait();
			Assert.Equal(expected, SessionManager.ServerCompatibility);
			Assert.Equal(expected == ServerCompatibility.Compatible, SessionManager.IsConnected);
			// the icon shows the connection: grey while disconnected
			var icon = expected == ServerCompatibility.Compatible ? "branoTor.png" : "branoTor_grey";
			// Waits up to 5 for the icon image to match the connection state.
			Assert.True(app.Until(() => NSStatusBar.SystemStatusBar.Icon.Button.Image.Name == icon, 5));
		}

		[Fact]
		public void AFailedConnectIsRetriedUntilTheServerAnswers()
		{
			SessionManager.Disconnect();
			Timer("reconnectionTimer").Interval = 300;
			// A version the client cannot parse makes this connect fail, so that the retry timer,
			// set to 300, has something to retry.
			server.Command("version not-a-version");
			SessionManager.Connect().Wait();
			Assert.False(SessionManager.IsConnected);
			server.Command("version 11.0.0");
			Assert.True(app.Until(() => SessionManager.IsConnected));
		}

		[Fact]
		public void PingLoginKeepsTheConnectionAndWithoutItTheProgramDisconnectsAndReconnects()
		{
			Reconnect();
			LogIn(Environment.UserName);
			// Checker at 2000 and retry at 300, so both the disconnect and the reconnect happen
			// within the test's waits.
			Timer("connectionCheckerTimer").Interval = 2000;
			Timer("reconnectionTimer").Interval = 300;
			// The stand-in answers each keep-alive with a PingLogin.
			for (var until = DateTime.UtcNow.AddSeconds(3); DateTime.UtcNow < until; Thread.Sleep(200))
			{
				UdpClientHandler.Client.KeepAlive(Environment.UserName);
				Assert.True(SessionManager.IsConnected);
			}
			server.Command("mute");
			// Muted, the server stops answering keep-alives. The checker then disconnects, ends
			// the user session and clears the jobs.
			Assert.True(app.Until(() => !SessionManager.IsConnected));
			Assert.Null(SessionManager.UserSession);
			Assert.Equal(0, JobManager.JobCount);
			// The retry timer reconnects even while the server is still muted.
			Assert.True(app.Until(() => SessionManager.IsConnected));
			server.Command("unmute");
			// Keep-alives are sent on every poll, so the answers resume once the server is
			// unmuted.
			Assert.True(app.Until(() =>
			{
				UdpClientHandler.Client.KeepAlive(Environment.UserName);
				return SessionManager.IsConnected;
			}));
			for (var until = DateTime.UtcNow.AddSeconds(3); DateTime.UtcNow < until; Thread.Sleep(200))
			{
				UdpClientHandler.Client.KeepAlive(Environment.UserName);
				Assert.True(SessionManager.IsConnected);
			}
		}

		[Fact]
		public void ServerPacketsReloadConfigQueuesAndUserAndShowPopups()
		{
			// Mode 2 is used so the user reload below has a machine user to replace.
			Reconnect(2);
			var queues = SessionManager.Queues;
			var reloads = 0;
			EventHandler reloaded = (s, e) => reloads++;
			SessionManager.ServerInfoChanged += reloaded;
			Assert.StartsWith("SettingsUpdated sent", Command("settings"));
			// The config reload shows either as a fired ServerInfoChanged or as a pending update.
			// In both cases the queue list must be replaced.
			Assert.True(app.Until(() => (ServerInfoModel.UpdatePending || reloads > 0) && !ReferenceEquals(queues, SessionManager.Queues)));
			// Reading CurrentServerInfo carries out a pending update, which is why UpdatePending
			// is false afterwards.
			_ = ServerInfoModel.CurrentServerInfo;
			SessionManager.ServerInfoChanged -= reloaded;
			Assert.NotEqual(0, reloads);
			Assert.False(ServerInfoModel.UpdatePending);

			var user = SessionManager.MachineSession.User;
			Command($"resources {Environment.UserName}");
			Assert.True(app.Until(() => !ReferenceEquals(user, SessionManager.MachineSession.User)));
			Assert.False(SessionManager.MachineSession.UpdatePending);

			app.Drain();
			// Arguments: user, type, title, then the text. The notification reads "title: text".
			Command($"popup {Environment.UserName} 2 Maintenance Printers are off at noon");
			Assert.NotNull(app.WaitFor("notification: Maintenance: Printers are off at noon"));
		}

		[Theory]
		[InlineData(0, 0)]
		[InlineData(2, 1)]
		public void ConnectTakesTheAuthenticationModesPath(int mode, int machineUserId)
		{
			SessionManager.Disconnect();
			server.UseSettings(mode);
			ClickIcon();
			Assert.NotNull(app.WaitFor("popover shown: UserInfoViewController"));
			Assert.True(app.Until(() => SessionManager.IsConnected));
			Assert.Equal(machineUserId, SessionManager.MachineSession.UserId);
			// Accounts are loaded only in mode 2. That wait is 15, and the wait that must fail in
			// other modes is 1.
			Assert.Equal(mode == 2, app.Until(() => SessionManager.MachineSession.User.Accounts?.Count > 0, mode == 2 ? 15 : 1));
		}

		/// <summary>
		/// A popup (type 6) is shown only when sent to the machine's user or to the user logged in.
		/// One sent to another user with nobody logged in shows nothing.
		/// </summary>
		[Theory]
		[InlineData(null, "root", 1)]
		[InlineData("root", "root", 1)]
		[InlineData("alice", "alice", 1)]
		[InlineData(null, "alice", 0)]
		public void PopupActionIsShownOnceForItsUser(string loggedIn, string to, int shown)
		{
			to = to == "root" ? Environment.UserName : to;
			Reconnect();
			if (loggedIn != null)
				LogIn(loggedIn == "root" ? Environment.UserName : loggedIn);
			app.Drain();
			Send(6, to, "{\"type\":1,\"title\":\"Routed\",\"text\":\"to " + to + "\"}");
			Assert.Equal(shown, Notifications().Count(l => l.StartsWith("notification: Routed:")));
		}

		[Theory]
		[InlineData(1, null, "root", false, false)]
		[InlineData(1, "root", "root", false, true)]
		[InlineData(2, null, "alice", false, false)]
		public void ResourcesUpdatedSchedulesTheReloadByModeAndUser(int mode, string loggedIn, string to, bool machine, bool user)
		{
			Reconnect(mode);
			if (loggedIn != null)
				LogIn(Environment.UserName);
			// References kept so a reload shows as a new User object.
			User machineUser = SessionManager.MachineSession.User, sessionUser = SessionManager.UserSession?.User;
			// Type 8 is the resources-updated packet.
			Send(8, to == "root" ? Environment.UserName : to);
			// A scheduled reload is done at once when the user is read.
			Assert.Equal(machine, app.Until(() => !ReferenceEquals(machineUser, SessionManager.MachineSession.User), machine ? 15 : 1));
			// Short-circuits to false when there is no user session, so UserSession is never read
			// while null.
			Assert.Equal(user, sessionUser != null && app.Until(() => !ReferenceEquals(sessionUser, SessionManager.UserSession.User), user ? 15 : 1));
		}

		[Fact]
		public void AMalformedPopupActionIsDroppedAndTheNextOneShown()
		{
			Reconnect();
			app.Drain();
			// Unterminated JSON. The next packet must still be shown and the connection kept.
			Send(6, Environment.UserName, "{\"type\":1,\"title\":\"Broken\"");
			Send(6, Environment.UserName, "{\"type\":3,\"title\":\"Whole\",\"text\":\"shown\"}");
			Assert.Equal(new[] { "notification: Whole: shown" }, Notifications());
			Assert.True(SessionManager.IsConnected);
		}
	}
}
