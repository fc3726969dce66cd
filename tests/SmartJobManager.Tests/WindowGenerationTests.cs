using FennoNo.SmartJobManager.Library.Session;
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
	}
}
