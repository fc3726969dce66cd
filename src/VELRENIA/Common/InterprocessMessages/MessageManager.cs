/*
 * Client side of the interprocess link: it owns a local message hub and a TcpClient that publishes
 * incoming server messages onto that hub. Start, and every server disconnect, launch a background
 * task that retries once a second until a connection succeeds. Each attempt rereads the config, so
 * a changed server port is picked up. Subscribe and Unsubscribe act on the local hub, and
 * SendMessageToServer forwards to the TCP client.
 */
using Easy.MessageHub;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace VELRENIA.Common.InterprocessMessages
{
    public class MessageManager
    {

        private readonly IMessageHub _localMessageHub;
        private readonly TcpClient _tcpClient;
        private readonly IConfigStorage _configStorage;

        public EventHandler ClientConnected;

        public bool Connected { get => _tcpClient.Connected; }


        public MessageManager(IConfigStorage configStorage)
        {
            _configStorage = configStorage;
            _localMessageHub = new Easy.MessageHub.MessageHub();
            // The starting port 0 is replaced by the configured port in TryConnect before any
            // connection attempt.
            _tcpClient = new TcpClient(0, _localMessageHub);
            _tcpClient.ServerDisconnected += OnDisconnected;
            _tcpClient.ServerConnected += (sender, e) =>ClientConnected?.Invoke(sender, e) ;
        }

        private void OnDisconnected(object sender, EventArgs e)
        {
            Connect();
        }
        public void Start()
        {
            Connect();
        }

        public void Stop()
        {
            try
            {
                _tcpClient.Disconnect();
            }
            catch
            {
            }          
        }

        private void Connect()
        {
            new Task(() =>
            {
                while (!TryConnect())
                {
                    Thread.Sleep(1000);
                }

            }).Start();
        }


        private bool TryConnect()
        {
            try
            {
                _configStorage.Reload();
                // ChangePort rebuilds the client only when the port differs, so repeated attempts
                // on the same port reuse it.
                _tcpClient.ChangePort(Helper.LoadTcpPort(_configStorage));
                _tcpClient.Connect();
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        public void SendMessageToServer<T>(T message)
        {
            _tcpClient.SendMessageToServer(message);
        }

        public Guid Subscribe<T>(Action<T> action)
        {
            return _localMessageHub.Subscribe(action);
        }

        public void Unsubscribe(Guid guid)
        {
            _localMessageHub.Unsubscribe(guid);
        }
    }
}
