/*
 * Maps the client's IP addresses to a server entry read from a CSV file. Initialize must run
 * first: it reads the file, decrypts it when possible, skips the header line and parses each
 * non-empty record as subnet, queue and policy id. SelectServer then returns the first loaded
 * entry whose subnet contains one of the given addresses, or null.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using FennoNo.SmartJobManager.Library.ServerSelection;
using System.IO;
using Newtonsoft.Json;

namespace FennoNo.SmartJobManager.Library.ServerConfiguration
{
    public class ServerSelectionService : IServerSelectionService
    {
        public IReadOnlyList<ServerInfo> Servers { get; private set; }

        private static readonly log4net.ILog _log = LogManager.GetLogger(typeof(ServerSelectionService));

        public void Initialize(string serverConfigCsvFile)
        {
            string data = System.IO.File.ReadAllText(serverConfigCsvFile);

            try
            {
                // A FormatException is taken to mean the file holds plain text, which is then
                // parsed as read; other decryption errors propagate to the caller.
                data = data.DecryptAes(UniversalSettings.Entropy);
            }
            catch (FormatException)
            {
                _log.Info($"File {serverConfigCsvFile} is not encrypted");
            }

            string[] records = data.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None).Skip(1).ToArray();

            var items = new List<ServerInfo>();
            foreach (var record in records)
            {
                if (!string.IsNullOrEmpty(record))
                {
                    // Fields are split on plain commas with no quoting; a record with fewer than
                    // three fields, or a non-numeric third field, makes Initialize throw.
                    string[] line = record.Split(',');
                    string subnet = line[0];
                    string queue = line[1];
                    int policyId = int.Parse(line[2]);
                    items.Add(new ServerInfo(subnet, queue, policyId));
                }
            }

            Servers = items;
        }

        public ServerInfo SelectServer(string[] ipAddresses)
        {
            if (ipAddresses == null)
            {
                return null;
            }

            // Addresses are tried in the given order and servers in file order, so the first
            // address with any match decides.
            foreach (var ipAddress in ipAddresses)
            {
                var server = GetServer(ipAddress);
                if (server != null)
                {
                    return server;
                }
            }
            return null;
        }

        private ServerInfo GetServer(string ipAddressStr)
        {
            try
            {
                _log.Info($"Servers: {Servers?.Count}");
                var ipAddress = IPAddress.Parse(ipAddressStr);
                // Any exception is logged and yields null for this address: an unparsable address,
                // a malformed subnet in an entry reached before a match, or Initialize not having
                // run.
                foreach (var server in Servers)
                {
                    var ipNetwork = System.Net.IPNetwork.Parse(server.Subnet);
                    if (ipNetwork.Contains(ipAddress))
                    {
                        _log.Info($"Matched ip address {ipAddress} to subnet {ipNetwork}");
                        return server;
                    }
                    _log.Info($"Not matched ip address {ipAddress} to subnet {ipNetwork}");
                }
                _log.Info($"No match for ip address {ipAddress}");
            }
            catch (Exception e)
            {
                _log.Info($"Error while getting the server for the current IP {ipAddressStr}:", e);
            }
            return null;
        }
    }
}
