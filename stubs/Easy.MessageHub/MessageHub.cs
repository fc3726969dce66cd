// Stand-in for the Easy.MessageHub package: an in-process publish/subscribe hub (IMessageHub, MessageHub),
// only the members the program calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Easy.MessageHub
{
	public interface IMessageHub
	{
		void Publish<T>(T message);
		Guid Subscribe<T>(Action<T> action);
		void Unsubscribe(Guid token);
	}

	public class MessageHub : IMessageHub
	{
		readonly List<(Guid Token, Type Type, Action<object> Action)> subscriptions = new List<(Guid, Type, Action<object>)>();

		public void Publish<T>(T message)
		{
			List<(Guid Token, Type Type, Action<object> Action)> targets;
			lock (subscriptions) targets = subscriptions.Where(s => s.Type.IsAssignableFrom(typeof(T))).ToList();
			// A throwing handler here stops the rest and reaches Publish's caller; Easy.MessageHub
			// catches each handler's exception.
			foreach (var s in targets) s.Action(message);
		}

		public Guid Subscribe<T>(Action<T> action)
		{
			var token = Guid.NewGuid();
			lock (subscriptions) subscriptions.Add((token, typeof(T), m => action((T)m)));
			return token;
		}

		public void Unsubscribe(Guid token)
		{
			lock (subscriptions) subscriptions.RemoveAll(s => s.Token == token);
		}
	}
}
