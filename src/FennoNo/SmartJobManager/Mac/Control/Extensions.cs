/*
 * Looks up a key's localized string in the app's main bundle.
 */
using Foundation;

namespace FennoNo.SmartJobManager.Mac.Control
{
	public static class Extensions
	{
		public static string Translate(this string key)
		{
			return NSBundle.MainBundle.LocalizedString(key, string.Empty);
		}
	}
}
