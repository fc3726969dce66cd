/*
 * Holds process-wide settings: the detected platform, the brand name, a cached host name, a
 * config.ini reader and a fixed UDP port. The platform and host name are worked out on first
 * access and then reused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;

namespace FennoNo.SmartJobManager.Library
{
  public static class Constants
  {
    public enum Platforms
    {
      Mac,
      Windows
    }

    public enum Brands
    {
      FennoNo,
      QUARALOR,
      branoTor
    }

    public static Dictionary<string, string> ConfigurationSJM;

    private static Platforms? _currentPlatform;
    /// <summary>
    /// Reads the first named argument (the display name) of the assembly's TargetFrameworkAttribute
    /// once and caches the result. "Xamarin.Mac" and ".NET 10.0" map to Mac, and ".NET Framework
    /// 4.7.2" maps to Windows. Any other value throws NotSupportedException.
    /// </summary>
    public static Platforms CurrentPlatform
    {
      get
      {
        if (_currentPlatform == null)
        {
          string targetFramework = Assembly.GetExecutingAssembly()
                                       .GetCustomAttributesData()
                                       .FirstOrDefault(x => x.AttributeType == typeof(System.Runtime.Versioning.TargetFrameworkAttribute))
                                       .NamedArguments[0].TypedValue.Value.ToString();

          switch (targetFramework)
          {
            case "Xamarin.Mac":
            case ".NET 10.0":
              _currentPlatform = Platforms.Mac;
              break;

            case ".NET Framework 4.7.2":
              _currentPlatform = Platforms.Windows;
              break;

            default:
              throw new NotSupportedException("Invalid Platform");
          }
        }

        return _currentPlatform.Value;
      }
    }

    /// <summary>
    /// Returns the enum member's name as text.
    /// </summary>
    public static string Branding
    {
      get
      {
        var brand = Brands.FennoNo;
        brand = Brands.branoTor;
        return brand.ToString();
      }
    }

    private static string _hostname;
    /// <summary>
    /// Caches the upper-cased DNS host name. If it contains ".local" in any case and has no
    /// trailing dot, a dot is added, so "MYPC.LOCAL" becomes "MYPC.LOCAL.".
    /// </summary>
    public static string Hostname
    {
      get
      {
        if (string.IsNullOrEmpty(_hostname))
        {
          _hostname = Dns.GetHostName().ToUpper(System.Globalization.CultureInfo.InvariantCulture);
          if (_hostname.ToLower(System.Globalization.CultureInfo.InvariantCulture).Contains(".local") && !_hostname.ToLower(System.Globalization.CultureInfo.InvariantCulture).EndsWith(".", true, System.Globalization.CultureInfo.InvariantCulture))
            _hostname += ".";
        }
        return _hostname;
      }
    }

    /// <summary>
    /// Splits each line at its first '=' and skips lines without one. Keys are whitespace-trimmed,
    /// but values only have double quotes removed from their ends, so key="v" gives "v". A
    /// duplicate key makes ToDictionary throw.
    /// </summary>
    static Dictionary<string, string> LoadConfigINI(string configDataPath)
    {
      return File.ReadAllLines(Path.Combine(configDataPath, "config.ini"))
                 .Select(x => x.Split(new[] { '=' }, 2))
                 .Where(x => x.Length == 2)
                 .ToDictionary(x => x[0].Trim(), x => x[1].Trim('"'));
    }

    internal static int UdpServicePort
    {
      get
      {
        return 11112;
      }
    }
  }

}
