/*
 * Holds the print server info for this process and keeps it current through inter-process
 * messages. Server broadcasts replace the cached value and raise ServerInfoChanged when it
 * differs. Reading the property with nothing cached sends a request and waits, inside the lock,
 * for the matching reply. One lock object guards the cached value on both paths.
 */
using System;
using System.Threading;
using log4net;
using VELRENIA.Common.InterprocessMessages;
using VELRENIA.Common.Settings;

namespace FennoNo.SmartJobManager.Library.Settings
{
    using ServerInfo = VELRENIA.Common.Settings.ServerInfo;

    /// <summary>
    /// Provides print <see cref="ServerInfo"/> via IPC.
    /// </summary>
    public class IpcPrintServerAddressProvider
    {
        #region Protected fields

        protected static readonly ILog _logger = LogManager.GetLogger(typeof(IpcPrintServerAddressProvider));

        #endregion

        #region Events

        /// <summary>
        /// Raised when <see cref="ServerInfo"/> changed.
        /// </summary>
        public EventHandler<ServerInfo> ServerInfoChanged { get; set; }

        #endregion

        #region Properties

        /// <summary>
        /// Assigning any value, even a non-null one, only clears the cache, so the next read asks
        /// the server again.
        /// </summary>
        public ServerInfo ServerInfo
        {
            get
            {
                lock (_lock)
                {
                    if (_serverInfo == null)
                    {
                        RequestServerInfo();
                    }

                    return _serverInfo;
                }
            }
            set
            {
                lock (_lock)
                {
                    _serverInfo = null;
                }
            }
        }

        #endregion

        private ServerInfo _serverInfo;
        private readonly object _lock = new object();

        private readonly MessageManager _messageManager;

        /// <summary>
        /// Initializes a new instance of the <see cref="IpcPrintServerAddressProvider"/> class.
        /// </summary>
        /// <param name="messageManager"></param>
        public IpcPrintServerAddressProvider(MessageManager messageManager)
        {
            _messageManager = messageManager;
            _messageManager.Subscribe<ServerInfoChanged>(serverInfo => OnServerInfoChanged(serverInfo));
        }

        /// <summary>
        /// Fires when the info went from set to null, or when a new non-null value is not Equal to
        /// the old one; two nulls raise nothing. It runs after the lock is released, so handlers
        /// run outside it.
        /// </summary>
        private void RaiseServerInfoChanged(ServerInfo oldServerInfo, ServerInfo newServerInfo)
        {
            if ((newServerInfo == null && oldServerInfo != null) || (newServerInfo != null && !newServerInfo.Equals(oldServerInfo)))
            {
                ServerInfoChanged?.Invoke(this, newServerInfo);
            }
        }

        private void OnServerInfoChanged(ServerInfoChanged serverInfoChanged)
        {
            ServerInfo oldServerInfo;

            lock (_lock)
            {
                oldServerInfo = _serverInfo;
                _serverInfo = serverInfoChanged.ServerInfo;
            }

            RaiseServerInfoChanged(oldServerInfo, serverInfoChanged.ServerInfo);
        }

        /// <summary>
        /// Must run with _lock held, because Monitor.Wait requires it; each wait releases the lock,
        /// letting a broadcast update _serverInfo meanwhile. Replies are matched by request id, and
        /// the loop polls every 50 ms for at most 60000 ms, 1200 waits. Without a connection it
        /// returns at once and the getter yields null.
        /// </summary>
        private void RequestServerInfo()
        {
            if (!_messageManager.Connected)
            {
                _logger.Warn("There is no connection betwen service and agent. Server address cannot be obtained.");
                return;
            }

            var requestId = Guid.NewGuid().ToString();
            var responseReceived = false;
            ServerInfo serverInfo = null;

            var guid = _messageManager.Subscribe<ServerInfoResponse>(response =>
            {
                if (response.RequestId != requestId)
                {
                    return;
                }

                serverInfo = response.ServerInfo;
                responseReceived = true;
            });

            _messageManager.SendMessageToServer(new ServerInfoRequest
            {
                RequestId = requestId
            });

            for (var timeout = 60000; !responseReceived && timeout > 0; timeout -= 50)
            {
                Monitor.Wait(_lock, 50); // waiting for setting response from server
            }

            // A value set by a broadcast during the wait is kept over the reply; on timeout the
            // reply value is still null.
            _serverInfo ??= serverInfo;

            _messageManager.Unsubscribe(guid);
        }
    }
}
