/*
 * Builds a help redirect URL from the id, version and language, then opens it through the system
 * shell.
 */
using System.Diagnostics;

namespace FennoNo.SmartJobManager.Mac.Control
{
	public static class OnlineHelpExtension
	{
		public static void ShowOnlineHelp(string id, string lang, string version)
		{
			string url = $"http://redirect.example/?id={id}&version={version}&l={lang}";
			Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
		}

	}
}
