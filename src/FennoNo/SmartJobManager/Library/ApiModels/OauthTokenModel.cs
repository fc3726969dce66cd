/*
 * Token reply whose validity is counted from this object's creation time.
 */
using System;
using Newtonsoft.Json;

namespace FennoNo.SmartJobManager.Library.ApiModels
{
	public class OauthTokenModel
	{
		DateTime _created = DateTime.Now;

		[JsonProperty("access_token")]
		public string AccessToken { get; set; }
		[JsonProperty("token_type")]
		public string Type { get; set; }
		[JsonProperty("expires_in")]
		public int ExpiresIn { get; set; }

		[JsonProperty("scope")]
		public string Scope { get; set; }

		[JsonIgnore]
		public bool IsValid
		{
			get
			{
				var now = DateTime.Now;
				// Two-second margin: expires_in 3600 keeps it valid for 3598 seconds after
				// creation, while 0 or 1 makes it invalid at once.
				var expire = _created.AddSeconds(ExpiresIn - 2);

				return now < expire;
			}
		}
	}
}
