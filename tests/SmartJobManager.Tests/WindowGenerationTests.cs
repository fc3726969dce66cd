using AppKit;
using FennoNo.SmartJobManager.Library.Session;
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
	}
}
