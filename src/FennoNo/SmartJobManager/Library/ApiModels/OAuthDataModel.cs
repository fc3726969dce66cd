/*
 * Token request body: grant type, scope, client credentials, and optional login info, user id and
 * username.
 */
using Newtonsoft.Json;

namespace FennoNo.SmartJobManager.Library.ApiModels
{
	public class OAuthDataModel
	{
		[JsonProperty(PropertyName = "grant_type")]
		public string GrantType { get; set; }

		[JsonProperty(PropertyName = "scope")]
		public string Scope { get; set; }

		[JsonProperty(PropertyName = "client_id")]
		public string ClientId { get; set; }

		[JsonProperty(PropertyName = "client_secret")]
		public string ClientSecret { get; set; }

		/// <summary>
		/// Null login info, user id and username are left out of the JSON entirely, so each request
		/// sends only the keys it sets; the client fields are written even when null.
		/// </summary>
		[JsonProperty(PropertyName = "login_info", NullValueHandling = NullValueHandling.Ignore)]
		public AuthInfo LoginInfo { get; set; }

		[JsonProperty(PropertyName = "user_id", NullValueHandling = NullValueHandling.Ignore)]
		public string UserId { get; set; }

		[JsonProperty(PropertyName = "username", NullValueHandling = NullValueHandling.Ignore)]
		public string UserName { get; set; }
	}
}
