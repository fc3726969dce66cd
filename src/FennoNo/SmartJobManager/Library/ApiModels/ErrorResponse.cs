/*
 * Error reply from the API with a numeric code, a message and an error string.
 */
using Newtonsoft.Json;

namespace FennoNo.SmartJobManager.Library.ApiModels
{
	public class ErrorResponse
	{
		[JsonProperty("code")]
		public int Code { get; set; }

		[JsonProperty("message")]
		public string Message { get; set; }

		[JsonProperty("error")]
		public string Error { get; set; }
	}
}
