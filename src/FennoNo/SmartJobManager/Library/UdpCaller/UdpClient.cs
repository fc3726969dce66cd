/*
 * Exchanges small UDP datagrams with the configured server. Packet encodes a message type as a
 * four-byte integer followed by NUL-terminated UTF-8 user name and message text. UdpClientHandler
 * owns one broadcast-enabled socket bound to an ephemeral port. The shared instance from Client
 * starts a background thread that blocks on Receive, drops datagrams whose sender is not the
 * address the last send went to, and raises the static PacketReceived event with the decoded
 * Packet. KeepAlive is the public send path, and the accepted sender is recorded on each send, so
 * nothing is accepted before the first KeepAlive has gone out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using log4net;
using FennoNo.SmartJobManager.Library.Extensions;

namespace FennoNo.SmartJobManager.Library.UdpCaller
{
	[Serializable]
    public class Packet
    {
        /// <summary>
        /// Values travel as the four-byte integer prefix. A received integer missing from this list
        /// is still cast without error, so handlers can see undefined values.
        /// </summary>
        public enum MessageTypes
        {
            Unknown = -1,
            RefreshJobs = 2,
            RefreshData = 3,
            PingLogin = 4,
            SendJobToPrinter = 5,
            PopupAction = 6,
            SettingsUpdated = 7,
            ResourcesUpdated = 8,
            HeartBeatCheckJobList = 9,
            PopupNotice = 10,
            PopupInformation = 11,
            PopupWarning = 12,
            PopupError = 13
        }

        public MessageTypes PacketType { get; set; }
        public string UserName { get; set; }
        public string Message { get; set; }
        
        public Packet() { }

        /// <summary>
        /// Reverses ToByte. BitConverter reads the type in the host byte order, and data shorter
        /// than four bytes makes it throw. Example: 04 00 00 00 followed by "user1\0host\0" gives
        /// PingLogin, UserName "user1" and Message "host".
        /// </summary>
        public Packet(byte[] data)
        {
            PacketType = (MessageTypes)BitConverter.ToInt32(data,0);

            if (data.Length > 4)
            {
                // The trailing terminator produces an empty last element, which is ignored. Any
                // text after a second NUL is dropped.
                var substrings = Encoding.UTF8.GetString(data, 4, data.Length - 4).Split('\0');
                if (substrings.Length > 0)
                {
                    UserName = substrings[0];
                }

                if (substrings.Length > 1)
                {
                    Message = substrings[1];
                }
            }
        }

        /// <summary>
        /// Layout is the type as four host-order bytes, then the user name plus a NUL, then the
        /// message plus a NUL. Example: PingLogin, user "u" and message "h" on a little-endian
        /// machine give 04 00 00 00 'u' 00 'h' 00, eight bytes. A null UserName still writes its
        /// single NUL.
        /// </summary>
        public byte[] ToByte()
        {
            var packetBytes = new List<byte>();
            packetBytes.AddRange(BitConverter.GetBytes((int)PacketType));
            //username is a null-terminated string
            var userNameBytes = Encoding.UTF8.GetBytes(UserName + "\0");
            packetBytes.AddRange(userNameBytes);

            // An empty message is left out entirely, so the decoding constructor sets Message to
            // an empty string rather than null.
            if (!string.IsNullOrEmpty(Message))
            {
                userNameBytes = Encoding.UTF8.GetBytes(Message + "\0");
                packetBytes.AddRange(userNameBytes);
            }

            return packetBytes.ToArray();
        }
    }

	public class PopupAction
	{
		public enum ActionTypes
		{
			Info = 1,
			Warning = 2,
			Error = 3,
			Notice = 4
		}

        public ActionTypes Type { get; set; }

        public string Title { get; set; }

        public string Text { get; set; }

        public string Uuid { get; set; } 
    }

	public class UdpClientHandler
	{
		/// <summary>
		/// Raised on the receiver thread with a null sender, so subscribers run off the caller's
		/// thread.
		/// </summary>
		public static event EventHandler<Packet> PacketReceived;
        UdpClient udpClient;
        Thread receiver;
        bool listening;
        /// <summary>
        /// Volatile because Send writes it on the caller's thread while the receiver thread reads
        /// it.
        /// </summary>
        volatile IPAddress serverAddress;
        static readonly ILog log = LogManager.GetLogger(typeof(UdpClientHandler)); 

        static UdpClientHandler _client;

        /// <summary>
        /// The first access creates the shared handler and starts its thread; later accesses return
        /// that same instance.
        /// </summary>
        public static UdpClientHandler Client
        {
            get 
            { 
                if (_client == null)
                {          
                    _client = new UdpClientHandler();
                    _client.Start();
                }
                return _client;
            }
        }

        /// <summary>
        /// Creates the socket and the thread but does not start listening. Start must be called
        /// exactly once, because a second Thread.Start throws.
        /// </summary>
        public UdpClientHandler()
        {
            SetupUdp();
            SetupReceiverThread();
        }

        public void Start()
        {
            listening = true;
            receiver.Start();
        }

        void SetupUdp()
        {
            udpClient = new UdpClient
            {
                EnableBroadcast = true,
                DontFragment = true,
                ExclusiveAddressUse = false
            };
            
            // Port 0 lets the OS choose a free local port. Server replies come back to whichever
            // port it picks.
            udpClient.Client.Bind(new IPEndPoint(IPAddress.Any, 0));
        }

        void SetupReceiverThread()
        {
            // A background thread does not keep the process alive when the app exits.
            receiver = new Thread(ReceiverThreadProc)
            {
                IsBackground = true,
                Name = "UDP Receiver"
            };
        }

        void ReceiverThreadProc()
        {
            try
            {
                while (listening)
                {
                    byte[] data = null;
                    // Receive overwrites this endpoint with the actual sender, which the filter
                    // below checks.
                    var anyIp = new IPEndPoint(IPAddress.Any, 0);
                    try
                    {
                        data = udpClient.Receive(ref anyIp);
                        if (data == null)
                        {
                            continue;
                        }

                        // Datagrams from any host other than the last send target are logged and
                        // skipped without being decoded.
                        if (!IsFromServer(anyIp.Address))
                        {
                            log.Debug("Ignoring udp message from unexpected sender " + anyIp);
                            continue;
                        }

                        var packet = new Packet(data);
                        PacketReceived?.Invoke(null, packet);
                    }
                    catch (Exception ex)
                    {
                        // Per-datagram failures are logged and the loop continues. This includes a
                        // packet too short to decode and the exception thrown when CloseUdp closes
                        // the socket. The loop ends at its next check of listening.
                        log.Warn("Problem receiving udp message", ex, false);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("Receiving thread encountered an issue", ex);
            }
        }

        bool IsFromServer(IPAddress source)
        {
            // Takes one snapshot of the volatile field so the null check and the comparison use
            // the same value.
            var expected = serverAddress;
            if (expected == null || source == null)
            {
                return false;
            }
            if (source.IsIPv4MappedToIPv6)
            {
                source = source.MapToIPv4();
            }
            if (expected.IsIPv4MappedToIPv6)
            {
                expected = expected.MapToIPv4();
            }
            return source.Equals(expected);
        }

        public void CloseUdp()
        {
            if (udpClient == null)
            {
                return;
            }

            // Cleared before closing so the receiver loop exits once the blocked Receive fails.
            listening = false;
            
            log.Debug("Closing udp client");
            try
            {
                udpClient.Close();
            }
            catch (SocketException se)
            {
                log.Error("Error closing udp client", se);
            }
        }

        /// <summary>
        /// A literal IP in the configured address is used as is. Otherwise the host name is
        /// resolved by DNS and the first IPv4 result is taken. A name with no IPv4 address throws
        /// UdpConnectionException to the caller.
        /// </summary>
        void Send(byte[] message)
        {
            if (!IPAddress.TryParse(UniversalSettings.FennoNoAddress, out IPAddress ip))
            {
                var addressList = Dns.GetHostEntry(UniversalSettings.FennoNoAddress).AddressList.Where(x => x.AddressFamily == AddressFamily.InterNetwork).ToArray();  
                if (addressList.Any())
                {
                    ip = addressList[0]; 
                }
                else
                {
                    throw new UdpConnectionException("Could not resolve address");
                }
            }
            // Recorded before sending so the receiver accepts the server's reply from this
            // address.
            serverAddress = ip;
            Send(ip, Constants.UdpServicePort, message);
        }

        /// <summary>
        /// An empty message or a missing socket is skipped silently. A socket error is logged and
        /// not rethrown.
        /// </summary>
        void Send(IPAddress dest, int port, byte[] message)
        {
            if (message == null || message.Length == 0)
            {
                return;
            }

            if (udpClient == null)
            {
                return;
            }
            try
            {
                udpClient.Send(message, message.Length, new IPEndPoint(dest, port));
            }
            catch (SocketException se)
            {
                log.Warn("Problem sending message", se);
            }
        }

        /// <summary>
        /// The flag chooses between the two heartbeat types. The message field carries this
        /// machine's host name.
        /// </summary>
        public void KeepAlive(string userName, bool checkJobList = false)
        {
            var loginPacket = new Packet();           
            loginPacket.UserName = userName;
            loginPacket.PacketType = checkJobList ? Packet.MessageTypes.HeartBeatCheckJobList : Packet.MessageTypes.PingLogin;
            loginPacket.Message = Constants.Hostname;
            Send(loginPacket.ToByte());
        }
    }
}
