/*
 * Reply to a client request carrying a client id and secret, the granted scope and the server's
 * version string, read from snake_case keys.
 */
using Newtonsoft.Json;

namespace FennoNo.SmartJobManager.Library.ApiModels
{
	public class ClientsResponse
	{
		[JsonProperty("client_name")]
		public string ClientName { get; set; }

		[JsonProperty("client_id")]
		public string ClientId { get; set; }

		[JsonProperty("client_secret")]
		public string ClientSecret { get; set; }

		[JsonProperty("scope")]
		public string Scope { get; set; }

		[JsonProperty("server_version")]
		public string ServerVersion { get; set; }
	}
}
