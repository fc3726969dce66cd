/*
 * One quota as the API reports it: a counter's current value against its limit, a validity window,
 * boost, period, warning level, target, group and deny flags.
 */
using System;
using Newtonsoft.Json;

namespace FennoNo.SmartJobManager.Library.ApiModels
{
	public class Quota
	{
		[JsonProperty(PropertyName = "id")]
		public int Id { get; set; }

		[JsonProperty(PropertyName = "counterValue")]
		public double CounterValue { get; set; }

		[JsonProperty(PropertyName = "counterLimit")]
		public double CounterLimit { get; set; }

		[JsonProperty(PropertyName = "name")]
		public string Name { get; set; }

		/// <summary>
		/// Both validity bounds deserialize to DateTime; an absent key leaves DateTime.MinValue.
		/// </summary>
		[JsonProperty(PropertyName = "validFrom")]
		public DateTime ValidFrom { get; set; }

		[JsonProperty(PropertyName = "validTill")]
		public DateTime ValidTill { get; set; }

		[JsonProperty(PropertyName = "counter")]
		public int Counter { get; set; }

		[JsonProperty(PropertyName = "totalBoost")]
		public double TotalBoost { get; set; }

		[JsonProperty(PropertyName = "period")]
		public int Period { get; set; }

		/// <summary>
		/// Here denyAccess is a bool, while Limits in the accounts model reads a key of the same
		/// name as an int.
		/// </summary>
		[JsonProperty(PropertyName = "denyAccess")]
		public bool DenyAccess { get; set; }

		[JsonProperty(PropertyName = "denyPrecision")]
		public bool DenyPrecision { get; set; }

		[JsonProperty(PropertyName = "warningLevel")]
		public double WarningLevel { get; set; }

		[JsonProperty(PropertyName = "target")]
		public int Target { get; set; }

		[JsonProperty(PropertyName = "quotaGroupId")]
		public int QuotaGroupId { get; set; }


	}
}
