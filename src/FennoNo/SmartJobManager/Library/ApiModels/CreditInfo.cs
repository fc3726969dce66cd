/*
 * Wraps the credit balance under the "balance" key; CreditPaymentSession extends it.
 */
using Newtonsoft.Json;

namespace FennoNo.SmartJobManager.Library.ApiModels
{
	public class CreditInfo
	{
		[JsonProperty(PropertyName = "balance")]
		public CreditBalance Balance { get; set; }
	}
}
