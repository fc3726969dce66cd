/*
 * Immutable server address with a main port and an LPR port; LprPort defaults to 515.
 */
namespace VELRENIA.Common.Settings
{

    public class ServerInfo
    {
        public ServerInfo(string address, int port, int lprPort = 515)
        {
            Address = address;
            Port = port;
            LprPort = lprPort;
        }

        public string Address { get; }
        public int Port { get; }
        public int LprPort { get; }

        public override bool Equals(object obj)
        {
            var other = obj as ServerInfo;
            if (other == null)
            {
                return false;
            }

            // Equality compares the address and both ports, while ToString shows only address and
            // main port, e.g. ServerInfo("srv", 9100) prints "srv:9100".
            return Address == other.Address && Port == other.Port && LprPort == other.LprPort;
        }

        public override string ToString()
        {
            return $"{Address}:{Port}";
        }
    }
}
