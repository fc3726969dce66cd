/*
 * Pairs two channels behind one object: Broadcast sends through the broadcaster, while Subscribe
 * registers handlers only on the local hub. A handler therefore sees only what is published into
 * that local hub.
 */
using Easy.MessageHub;
using System;

namespace VELRENIA.Common.InterprocessMessages
{

    /// <summary>
    /// Wrapper of the Easy.MessageHub Message Hub, that also does broadcasting
    /// </summary>
    public class MessageHub
    {
        private readonly IBroadcaster _broadcaster;
        private readonly IMessageHub _localMessageHub;

        public MessageHub(IBroadcaster broadcaster, IMessageHub localMessageHub)
        {
            _broadcaster = broadcaster;
            _localMessageHub = localMessageHub;
        }

        public void Broadcast<T>(T message)
        {
            _broadcaster.Broadcast(message);
        }

        public void Subscribe<T>(Action<T> action)
        {
            _localMessageHub.Subscribe(action);
        }
    }
}
