using AppKit;
using FennoNo.SmartJobManager.Mac.Control;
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
			var app = TestApp.Instance;
			Assert.NotNull(server.WaitFor(l => l.StartsWith("udp ") && l.Contains($"user '{Environment.UserName}'"), 35));
			Assert.NotNull(MenuBarIcon.CurrentMenuBarIcon);
			app.Run(() => MenuBarIcon.CurrentMenuBarIcon.HidePopover()); // a click on the icon hides a popover still shown
			app.Drain();
			app.Do("icon");
			Assert.NotNull(app.WaitFor("popover shown: UserInfoViewController"));
			Assert.True(app.Until(() => NSStatusBar.SystemStatusBar.Icon.Button.Image.Name == "branoTor.png")); // once the click has connected
			app.Do("icon");
		}
	}
}
