/*
 * Wraps the list of quotas under the "quotas" JSON key.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace FennoNo.SmartJobManager.Library.ApiModels
{
	public class QuotaInfo
	{
		[JsonProperty(PropertyName = "quotas")]
		public List<Quota> Quotas { get; set; }
	}
}
