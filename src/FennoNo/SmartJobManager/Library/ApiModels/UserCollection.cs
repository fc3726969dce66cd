/*
 * Wraps an array of users under the "users" JSON key.
 */
using Newtonsoft.Json;

namespace FennoNo.SmartJobManager.Library.ApiModels
{
	public class UserCollection
	{
		[JsonProperty(PropertyName = "users")]
		public User[] Users { get; set; }
	}
}
