/*
 * Static helpers for the host name, config files and brand-specific folders.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;

namespace VELRENIA.Common
{
	public static class Utils
	{
		public static string GetHostnameOnMac()
		{
			// The name is upper-cased first; if it contains .local, a trailing dot is added, so
			// "host.local" becomes "HOST.LOCAL.".
			string deviceName = Dns.GetHostName().ToUpper(CultureInfo.InvariantCulture);
			if (deviceName.ToLower(CultureInfo.InvariantCulture).Contains(".local"))
			{
				if (!deviceName.ToLower(CultureInfo.InvariantCulture).EndsWith(".", true, CultureInfo.InvariantCulture))
				{
					deviceName += ".";
				}
			}
			return deviceName;
		}

		public static Dictionary<string, string> LoadConfigIni()
		{
			// Reads key=value lines from config.ini in the current directory. Splitting at the
			// first = keeps later = signs in the value, lines without = are dropped, values lose
			// surrounding quotes, and a repeated key throws.
			return File.ReadAllLines(Path.Combine(Directory.GetCurrentDirectory(), "config.ini"))
				.Select(x => x.Split(new[] { '=' }, 2))
				.Where(x => x.Length == 2)
				.ToDictionary(x => x[0].Trim(), x => x[1].Trim().Trim(new[] { '"' }));
		}

		public static string GetBrandedDirectory(string baseDirectory, string brand)
		{
			return Path.Combine(baseDirectory, GetBrandFolderName(brand), "Desktop Client");
		}


		public static string GetBrandFolderName(string brand)
		{
			// One brand code maps to a different folder name; every other brand is used as given.
			return brand == "KNM"
				? "Jalrovik"
				: brand;

		}

		public static string GetDynamicConfigFile( string commonAppFolder)
		{
			return Path.Combine(commonAppFolder, "config.ini");
		}

	}
}
