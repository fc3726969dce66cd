/*
 * JSON shapes for an accounts reply: flags saying whether credit and quota are enabled, plus a
 * list of accounts, each with a type, minimum credit, limits and recharge providers. Newtonsoft
 * maps the lowercase wire names onto these properties, and nullable numbers stay null when their
 * key is absent or null.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Newtonsoft.Json;

namespace FennoNo.SmartJobManager.Library.ApiModels
{
	public class AccountsModel
	{
		[JsonProperty(PropertyName = "credit")]
		public EnabledModel Credit { get; set; }

		[JsonProperty(PropertyName = "quota")]
		public EnabledModel Quota { get; set; }

		[JsonProperty("accounts")]
		public List<Account> Accounts { get; set; }

	}

	public class EnabledModel
	{
		[JsonProperty(PropertyName = "enabled")]
		public bool Enabled
		{
			get; set;
		}
	}

	public class Account
	{
		[JsonProperty("name")]
		public string Name { get; set; }

		[JsonProperty("reference")]
		public string Reference { get; set; }

		[JsonProperty("type")]
		public string Type { get; set; }

		[JsonProperty("minCredit")]
		public int MinCredit { get; set; }

		[JsonProperty("limits")]
		public Limits Limits { get; set; }

		[JsonProperty("rechargeProviders")]
		public List<RechargeProvider> RechargeProviders { get; set; }

		/// <summary>
		/// Stays null when the JSON omits groupId or sends null for it.
		/// </summary>
		[JsonProperty("groupId")]
		public int? GroupId { get; set; }
	}

	public class Limits
	{
		[JsonProperty("price")]
		public double? Price { get; set; }

		[JsonProperty("minCredit")]
		public int MinCredit { get; set; }
		/// <summary>
		/// With DefaultValue 0 and Ignore handling, a zero is left out of written JSON, and an
		/// absent key on read leaves the property at 0.
		/// </summary>
		[JsonProperty("denyAccess", DefaultValueHandling = DefaultValueHandling.Ignore)]
		[DefaultValue(0)]
		public int DenyAccess { get; set; }
		[JsonProperty("total")]
		public int? Total { get; set; }
		[JsonProperty("color")]
		public int? Color { get; set; }
		[JsonProperty("mono")]
		public int? Mono { get; set; }
		[JsonProperty("scan")]
		public int? Scan { get; set; }
	}

	public class RechargeProvider
	{
		[JsonProperty("name")]
		public string Name { get; set; }

		[JsonProperty("reference")]
		public string Reference { get; set; }
	}
}
