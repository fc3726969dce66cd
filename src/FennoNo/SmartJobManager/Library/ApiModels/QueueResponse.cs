/*
 * Queue list reply with a count. Each queue carries an id, name and type, plus a client block
 * whose interaction flags cover project and payment account.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace FennoNo.SmartJobManager.Library.ApiModels
{
	public class QueueResponse
	{
		/// <summary>
		/// Queues and Count have no JsonProperty and rely on Newtonsoft's default name matching,
		/// which ignores case.
		/// </summary>
		public List<Queue> Queues { get; set; }

		public int Count { get; set; }
	}

	public class Interaction
	{
		[JsonProperty("project")]
		public bool Project { get; set; }
		[JsonProperty("paymentAccount")]
		public bool PaymentAccount { get; set; }
	}

	public class Client
	{
		[JsonProperty("interaction")]
		public Interaction Interaction { get; set; }
	}

	public class Queue
	{
		[JsonProperty("id")]
		public int Id { get; set; }

		[JsonProperty("name")]
		public string Name { get; set; }

		[JsonProperty("type")]
		public string Type { get; set; }

		[JsonProperty("client")]
		public Client Client { get; set; }
	}
}
