using System.Reflection;
using AppKit;
using FennoNo.SmartJobManager.Library.Session;
using FennoNo.SmartJobManager.Mac.Fallback.LastUsedPrinters;
using FennoNoSmartJobManager.FennoNo.SmartJobManager.Mac;
using VELRENIA.Common;
using VELRENIA.Common.Fallback;
using VELRENIA.Common.InterprocessMessages;
using VELRENIA.Common.Mac.Controls;
using Xunit;

namespace SmartJobManager.Tests
{
	public class WindowGenerationTests
	{
		/// <summary>
		/// The popover generation disconnects with the default and keeps the service connection; the window
		/// generation's settings save disconnects from the service too, connected to the server or not.
		/// </summary>
		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public async Task DisconnectDropsTheServiceOnlyWhenAsked(bool disconnectFromService)
		{
			var app = TestApp.Instance;
			var wasConnected = app.Get(() => SessionManager.IsConnected);
			try
			{
				app.Run(() => SessionManager.Disconnect(disconnectFromService: disconnectFromService));
				Assert.False(SessionManager.IsConnectedToServer);
				Assert.Equal(!disconnectFromService, SessionManager.IsConnectedToService);
			}
			finally
			{
				app.Run(() => SessionManager.IsConnectedToService = true);
				if (wasConnected)
					await SessionManager.Connect();
			}
		}

		/// <summary>The question window's button row, nested in a view of its window or taken out of the window, moves without failing.</summary>
		[Fact]
		public void ButtonRowMovesInsideAViewOrOutOfItsWindow()
		{
			var row = new CustomActionsButtonLayout(IntPtr.Zero);
			row.ViewDidMoveToWindow();
			var window = new NSWindow();
			var box = new NSView();
			window.ContentView.AddSubview(box);
			box.AddSubview(row);
			row.Window = window;
			row.ViewDidMoveToWindow();
		}

		/// <summary>The last-used printers window closed by its title bar answers Canceled and stops checking the printers.</summary>
		[Fact]
		public void PrinterWindowClosedByTheTitleBarCancels()
		{
			var app = TestApp.Instance;
			FallbackNotificationResult result = null;
			var controller = app.Get(() => new WindowController(new List<Printer> { new Printer { Name = "Near", IpAddress = "127.0.0.1" } }, "Report"));
			controller.FallBackWindowClosed += (s, r) => result = r;
			app.Run(() => controller.Window.StandardWindowButton(NSWindowButton.CloseButton).PerformClick(null));
			Assert.Equal(FallbackWindowMessageResultCode.Canceled, result?.Result);
			var checker = typeof(WindowController).GetField("_printerChecker", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(controller);
			Assert.False(((System.Timers.Timer)checker.GetType().GetField("_timer", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(checker)).Enabled);
		}

		/// <summary>Secure printing with a non-numeric LPR port: the settings save warns instead of failing.</summary>
		[Fact]
		public void SaveWarnsOfANonNumericLprPort()
		{
			var app = TestApp.Instance;
			app.Drain();
			app.Run(() =>
			{
				var controller = new SettingsWindowController { ServerAddress = "print", ServerPort = "443", SecurePrinting = true, PrintServerLprPort = "515x" };
				NSApplication.SharedApplication.SendAction(new ObjCRuntime.Selector("SaveClicked:"), controller.Window, new NSButton());
			});
			Assert.NotNull(app.WaitFor("alert: LPR Port can not be empty or set to zero.", 1));
		}
	}
}
