using System.Collections.Concurrent;
using AppKit;
using FennoNo.SmartJobManager.Mac.Control;
using Foundation;
using Xunit;

namespace SmartJobManager.Tests
{
	public class StartTests
	{
		/// <summary>Starts the program as MainClass does and checks what DidFinishLaunching set up.</summary>
		[Fact]
		public void LaunchSetsUpTheIconAndSendsTheKeepAlive()
		{
			var server = TestServer.Instance;
			server.Drain();
			var seen = new BlockingCollection<string>();
			Screen.Printed += seen.Add;
			var main = new Thread(() => NSApplication.Main(new string[0]));
			main.Start();
			try
			{
				Assert.NotNull(server.WaitFor(l => l.StartsWith("udp ") && l.Contains("type 9") && l.Contains($"user '{Environment.UserName}'")));
				Assert.NotNull(MenuBarIcon.CurrentMenuBarIcon);
				Assert.Equal("branoTor.png", NSStatusBar.SystemStatusBar.Icon.Button.Image.Name);
				MainThread.BeginInvoke(() => Hand.Do("icon"));
				Assert.True(Seen(seen, "popover shown: UserInfoViewController"));
			}
			finally
			{
				Screen.Printed -= seen.Add;
				NSApplication.SharedApplication.Terminate(null);
				main.Join(10000);
			}
		}

		static bool Seen(BlockingCollection<string> lines, string line)
		{
			while (lines.TryTake(out var l, 15000))
			{
				if (l == line)
					return true;
			}
			return false;
		}
	}
}
