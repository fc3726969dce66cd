/*
 * Request body naming the user and the client for a payment session, written with camelCase keys.
 */
using Newtonsoft.Json;

namespace FennoNo.SmartJobManager.Library.ApiModels
{
	public class CreatePaymentSessionRequest
	{
		[JsonProperty(PropertyName = "username")]
		public string Username { get; set; }

		[JsonProperty(PropertyName = "clientId")]
		public string ClientId { get; set; }
	}
}
