// Stands in for the print server's UDP notification service on 127.0.0.1:11112: answers each
// keep-alive with a PingLogin, remembers the sender per user name, and sends the client packets.
// Packet: int32 type (little-endian), UTF-8 user name + '\0', then UTF-8 message + '\0' if any.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace PrintServer;

static class Udp
{
	public const int RefreshJobs = 2, PingLogin = 4, PopupAction = 6, SettingsUpdated = 7, ResourcesUpdated = 8, HeartBeatCheckJobList = 9;
	public const int Port = 11112;
	public static volatile bool Muted;
	static readonly Dictionary<string, (string Name, IPEndPoint EndPoint)> senders = new(StringComparer.OrdinalIgnoreCase);
	static UdpClient socket;

	public static void Start(IPAddress address)
	{
		socket = new UdpClient(new IPEndPoint(address, Port));
		new Thread(Receive) { IsBackground = true, Name = "UDP" }.Start();
	}

	static void Receive()
	{
		while (true)
		{
			var from = new IPEndPoint(IPAddress.Any, 0);
			byte[] data;
			try { data = socket.Receive(ref from); }
			catch (SocketException) { continue; }
			if (data.Length < 4) continue;
			int type = BinaryPrimitives.ReadInt32LittleEndian(data);
			var parts = Encoding.UTF8.GetString(data, 4, data.Length - 4).Split('\0');
			string user = parts[0], message = parts.Length > 1 ? parts[1] : "";
			bool keepAlive = type == PingLogin || type == HeartBeatCheckJobList;
			Console.WriteLine($"udp {from} type {type} user '{user}' message '{message}'" + (keepAlive && Muted ? " (muted, no answer)" : ""));
			if (!keepAlive) continue;
			lock (senders) senders[user] = (user, from);
			if (!Muted) Send(from, PingLogin, user);
		}
	}

	static void Send(IPEndPoint to, int type, string user, string message = null)
	{
		var bytes = new List<byte>(BitConverter.GetBytes(type));
		if (!BitConverter.IsLittleEndian) bytes.Reverse();
		bytes.AddRange(Encoding.UTF8.GetBytes(user + "\0"));
		if (!string.IsNullOrEmpty(message)) bytes.AddRange(Encoding.UTF8.GetBytes(message + "\0"));
		socket.Send(bytes.ToArray(), bytes.Count, to);
	}

	// Sends to the endpoint last seen for that user name; false when the user never sent a keep-alive.
	public static bool SendTo(string user, int type, string message = null)
	{
		(string Name, IPEndPoint EndPoint) s;
		lock (senders) if (!senders.TryGetValue(user, out s)) return false;
		Send(s.EndPoint, type, s.Name, message);
		return true;
	}

	public static int SendAll(int type)
	{
		List<(string Name, IPEndPoint EndPoint)> all;
		lock (senders) all = senders.Values.ToList();
		all.ForEach(s => Send(s.EndPoint, type, s.Name));
		return all.Count;
	}

	public static string Known()
	{
		lock (senders) return string.Join(", ", senders.Values.Select(s => $"{s.Name}@{s.EndPoint}"));
	}
}
