/*
 * Converts interprocess messages to and from a JSON envelope, and stores the TCP port in config.
 * Serialize wraps any object in a Message holding its runtime type name and the object itself.
 * DeserializeAndPublish reverses this: it reads the envelope, resolves the type name and publishes
 * a typed instance on the hub, so subscribers for that type receive it. The port is kept as text
 * under section IPC, key port.
 */
using Easy.MessageHub;
using Newtonsoft.Json;
using System;

namespace VELRENIA.Common.InterprocessMessages
{
    public static class Helper
	{
        const string TcpPortFileName = "tcpServerPort.txt";

        public static string Serialize<T>(T obj)
		{
			var tcpMessageWithArgument = new Message
			{
				Type = obj.GetType().ToString(),
				Object = obj
			};

			return JsonConvert.SerializeObject(tcpMessageWithArgument);
		}

		public static void DeserializeAndPublish(string jsonMessage, IMessageHub messageHub)
		{
			var message = JsonConvert.DeserializeObject<Message>(jsonMessage);
			// The payload is written back to JSON text so it can be read again as the exact type
			// named in the envelope.
			var json = JsonConvert.SerializeObject(message.Object);

			var type = Type.GetType(message.Type);

			// Only the listed message types are accepted; an unresolvable or unlisted type name
			// throws NotImplementedException to the caller.
			if (type != null)
			{

                if (type == typeof(FallbackNotificationResult))
                {
                    messageHub.Publish(JsonConvert.DeserializeObject<FallbackNotificationResult>(json));
                }
                else if (type == typeof(ShowNotification))
				{
					messageHub.Publish(JsonConvert.DeserializeObject<ShowNotification>(json));					
				}
                else if (type == typeof(NotificationResult))
				{
					messageHub.Publish(JsonConvert.DeserializeObject<NotificationResult>(json));
				}
                else if (type == typeof(ShowFallbackNotificationWindow))
                {
                    messageHub.Publish(JsonConvert.DeserializeObject<ShowFallbackNotificationWindow>(json));
                }
                else if(type == typeof(Config))
				{
					messageHub.Publish(JsonConvert.DeserializeObject<Config>(json));
				}
				else if (type == typeof(SettingsChanged))
				{
					messageHub.Publish(JsonConvert.DeserializeObject<SettingsChanged>(json));
				}
				else if (type == typeof(PrintRequest))
				{
					messageHub.Publish(JsonConvert.DeserializeObject<PrintRequest>(json));
				}
				else if (type == typeof(PrintResponse))
				{
					messageHub.Publish(JsonConvert.DeserializeObject<PrintResponse>(json));
				}
				else if (type == typeof(TestConnectionRequest))
				{
					messageHub.Publish(JsonConvert.DeserializeObject<TestConnectionRequest>(json));
				}
				else if (type == typeof(TestConnectionResponse))
				{
					messageHub.Publish(JsonConvert.DeserializeObject<TestConnectionResponse>(json));
				}
				else if (type == typeof(ServerInfoChanged))
				{
					messageHub.Publish(JsonConvert.DeserializeObject<ServerInfoChanged>(json));
				}
				else if (type == typeof(ServerInfoRequest))
				{
					messageHub.Publish(JsonConvert.DeserializeObject<ServerInfoRequest>(json));
				}
				else if (type == typeof(ServerInfoResponse))
				{
					messageHub.Publish(JsonConvert.DeserializeObject<ServerInfoResponse>(json));
				}
				else
				{
					throw new NotImplementedException();
				}
			}
			else
			{
				throw new NotImplementedException();
			}
		}

		public static void SaveTcpPort(IConfigStorage configStorage, int port)
		{
			configStorage["IPC", "port"] = port.ToString();
		}

		public static int LoadTcpPort(IConfigStorage configStorage)
		{
			// int.Parse throws if the stored value is not an integer; TryConnect in MessageManager
			// catches this and retries.
			return int.Parse(configStorage["IPC", "port"]);
		}
	}
}
