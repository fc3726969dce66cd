/*
 * Runs a blocking connection test over the message manager. It subscribes to
 * TestConnectionResponse and sends a TestConnectionRequest built from the caller's arguments. It
 * then polls until the subscription callback records a status or about 60 seconds pass. The
 * subscription is removed afterwards, and a missing answer becomes ConnectionTimeout.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using VELRENIA.Common.InterprocessMessages;
using static VELRENIA.Common.InterprocessMessages.TestConnectionResponse;

namespace FennoNo.SmartJobManager.Mac.Control
{
    public class ServerConnectionTester
    {
        private MessageManager _messageManager;

        public ServerConnectionTester(MessageManager messageManager)
        {
            _messageManager = messageManager;
        }

        public Status Test(VELRENIA.Common.Settings.ServerSourceType serverSourceType, string printServerAddress, int printServerPort, string centralServerAddress,
            int centralServerPort, string csvFile, bool verifyCertificate)
        {
            Status? status = null;
            // Subscribing before sending lets a reply that arrives right away still set status.
            var subscriptionId = _messageManager.Subscribe<TestConnectionResponse>((response) =>
            {
                status = response.Result;
            });
            _messageManager.SendMessageToServer(new TestConnectionRequest(serverSourceType, printServerAddress, printServerPort,
                centralServerAddress, centralServerPort, csvFile, verifyCertificate));
            // wait for response
            var task = Task.Run(() =>
            {
                // Checks every 50 ms, so it makes at most 1200 checks over 60000 ms.
                for (int timeout = 60000; status == null && timeout > 0; timeout -= 50)
                    Thread.Sleep(50);
            });
            task.Wait();
            _messageManager.Unsubscribe(subscriptionId);
            if (null == status)
                status = Status.ConnectionTimeout;
            return (Status)status;
        }
    }
}
