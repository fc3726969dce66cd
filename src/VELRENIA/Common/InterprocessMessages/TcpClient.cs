/*
 * Wraps a WatsonTcp client bound to the loopback address. Incoming bytes are decoded as UTF-8 JSON
 * and handed to Helper, which publishes them on the message hub by type; outgoing messages go
 * through Helper.Serialize. ChangePort replaces the inner client and hooks up its events again.
 * The wrapper's own ServerConnected and ServerDisconnected events live on this object, so their
 * subscribers are kept across that swap.
 */
using Easy.MessageHub;
using System;
using System.Net;
using System.Text;
using WatsonTcp;

namespace VELRENIA.Common.InterprocessMessages
{
    public class TcpClient
    {

        public EventHandler ServerDisconnected;
        public EventHandler ServerConnected;
        private WatsonTcpClient _tcpClient;
        private IMessageHub _messageHub;
        private int _port;

        public bool Connected { get => _tcpClient != null && _tcpClient.Connected; }

        public TcpClient(int port, IMessageHub messageHub)
        {
            _port = port;
            _messageHub = messageHub;
            CreateClient();
        }

        private void Events_MessageReceived(object sender, MessageReceivedEventArgs e)
        {
            var jsonMessage = Encoding.UTF8.GetString(e.Data);

            Helper.DeserializeAndPublish(jsonMessage, _messageHub);
        }

        public void Connect()
        {
            _tcpClient.Connect();
        }

        public void Disconnect()
        {
            _tcpClient.Disconnect(true);
        }

        public void SendMessageToServer<T>(T message)
        {
            // The send task is not awaited, so this returns before the message is written.
            _tcpClient.SendAsync(Helper.Serialize(message));
        }


        public void ChangePort(int port)
        {
            if(_port != port)
            {
                _port = port;
                // Disconnects only when connected, so changing the port before the first
                // connection just rebuilds the client.
                if (Connected)
                    Disconnect();
                CreateClient();
            }
           
        }

        private void CreateClient()
        {
            _tcpClient = new WatsonTcpClient(IPAddress.Loopback.ToString(), _port);

            _tcpClient.Events.MessageReceived += Events_MessageReceived;
            _tcpClient.Events.ServerDisconnected += (sender, e) => ServerDisconnected?.Invoke(this, e);
            _tcpClient.Events.ServerConnected += (sender, e) => ServerConnected?.Invoke(this, e);
        }
    }
}
