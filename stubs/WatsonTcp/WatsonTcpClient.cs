// Stand-in for the WatsonTcp package, client side only (WatsonTcpClient, its Events and their arguments):
// a TCP client where each message is a 4-byte big-endian length followed by that many payload bytes.
using System;
using System.Buffers.Binary;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WatsonTcp
{
	public class ConnectionEventArgs : EventArgs { }

	public class DisconnectionEventArgs : EventArgs { }

	public class MessageReceivedEventArgs : EventArgs
	{
		public MessageReceivedEventArgs(byte[] data) { Data = data; }
		public byte[] Data { get; }
	}

	public class WatsonTcpClientEvents
	{
		public event EventHandler<MessageReceivedEventArgs> MessageReceived;
		public event EventHandler<ConnectionEventArgs> ServerConnected;
		public event EventHandler<DisconnectionEventArgs> ServerDisconnected;

		internal void OnMessageReceived(object sender, byte[] data)
		{
			try { MessageReceived?.Invoke(sender, new MessageReceivedEventArgs(data)); }
			catch (Exception) { } // a failing handler does not end the connection
		}
		internal void OnServerConnected(object sender) => ServerConnected?.Invoke(sender, new ConnectionEventArgs());
		internal void OnServerDisconnected(object sender) => ServerDisconnected?.Invoke(sender, new DisconnectionEventArgs());
	}

	public class WatsonTcpClient
	{
		readonly string host;
		readonly int port;
		readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
		System.Net.Sockets.TcpClient client;
		NetworkStream stream;

		public WatsonTcpClient(string serverIp, int serverPort)
		{
			host = serverIp;
			port = serverPort;
		}

		public WatsonTcpClientEvents Events { get; } = new WatsonTcpClientEvents();

		public bool Connected => client?.Connected == true;

		public void Connect()
		{
			var c = new System.Net.Sockets.TcpClient();
			c.Connect(host, port);
			client = c;
			stream = c.GetStream();
			Task.Run(() => ReadLoop(c, stream));
			Events.OnServerConnected(this);
		}

		/// <summary>
		/// The sendNotice argument is ignored: this stub only closes the socket, while WatsonTcp,
		/// when it is true, first tells the server that the client is leaving.
		/// </summary>
		public void Disconnect(bool sendNotice = true)
		{
			var c = client;
			client = null;
			c?.Close();
		}

		public async Task<bool> SendAsync(string data)
		{
			var payload = Encoding.UTF8.GetBytes(data);
			var frame = new byte[4 + payload.Length];
			BinaryPrimitives.WriteInt32BigEndian(frame, payload.Length);
			payload.CopyTo(frame, 4);
			await sendLock.WaitAsync();
			try
			{
				await stream.WriteAsync(frame, 0, frame.Length);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
			finally
			{
				sendLock.Release();
			}
		}

		async Task ReadLoop(System.Net.Sockets.TcpClient c, NetworkStream s)
		{
			try
			{
				var header = new byte[4];
				while (true)
				{
					await s.ReadExactlyAsync(header, 0, 4);
					var data = new byte[BinaryPrimitives.ReadInt32BigEndian(header)];
					await s.ReadExactlyAsync(data, 0, data.Length);
					Events.OnMessageReceived(this, data);
				}
			}
			catch (Exception) when (client != c)
			{
				return; // closed by Disconnect: no event, as the caller asked for it
			}
			catch (Exception)
			{
				client = null;
				c.Close();
				Events.OnServerDisconnected(this);
			}
		}
	}
}
