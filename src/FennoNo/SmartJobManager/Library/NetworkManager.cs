/*
 * Keeps a static list of this machine's IPv4 addresses. The static constructor fills it once and
 * subscribes to NetworkAddressChanged. Each change refreshes the list and then raises
 * IpAddressChanged with a null sender. IpAddresses is null when no network comes up or the lookup
 * fails, so readers must check for null.
 */
using log4net;
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Threading;

namespace FennoNo.SmartJobManager.Library
{
  public static class NetworkManager
  {
    private static readonly ILog log = LogManager.GetLogger(typeof(NetworkManager));

    public static string[] IpAddresses { get; private set; }

    public static event EventHandler IpAddressChanged;

    static NetworkManager() {
      RefreshIpAddresses();
      NetworkChange.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;
    }

    private static void NetworkChange_NetworkAddressChanged(object sender, EventArgs e) {
      RefreshIpAddresses();
      IpAddressChanged?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>
    /// Polls for network availability, with up to four one-second sleeps. On the fifth failed check
    /// the list is set to null and the method returns. Exceptions from the DNS lookup are caught
    /// and also leave the list null.
    /// </summary>
    private static void RefreshIpAddresses() {
      try {
        //wait for network to be available
        int counter = 0; const int timeOut = 5;
        while (!NetworkInterface.GetIsNetworkAvailable()) {
          if (++counter == timeOut) {
            IpAddresses = null;
            log.Info($"IP Addresses changed: no ip address found");
            return;
          }
          Thread.Sleep(1000);
        }

        IpAddresses = Dns.GetHostEntry(Dns.GetHostName()).AddressList.Where(x => x.AddressFamily == AddressFamily.InterNetwork).Select(x => x.ToString()).ToArray();
        log.Info($"IP Addresses changed:{Environment.NewLine}{string.Join(Environment.NewLine, IpAddresses)}");
      }
      catch (Exception) {
        IpAddresses = null;
        log.Info($"IP Addresses changed: no ip address found");
      }
    }
  }
}
