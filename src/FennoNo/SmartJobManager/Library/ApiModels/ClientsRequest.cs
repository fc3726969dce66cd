/*
 * Request body describing a client application: its name, software id and version, and the
 * requested scope, written with snake_case keys.
 */
using Newtonsoft.Json;

namespace FennoNo.SmartJobManager.Library.ApiModels
{
	public class ClientsRequest
	{
		[JsonProperty("client_name")]
		public string ClientName { get; set; }

		[JsonProperty("software_id")]
		public string SoftwareId { get; set; }

		[JsonProperty("software_version")]
		public string SoftwareVersion { get; set; }

		[JsonProperty("scope")]
		public string Scope { get; set; }
	}
}
