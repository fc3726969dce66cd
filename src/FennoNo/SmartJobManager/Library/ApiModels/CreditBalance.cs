/*
 * Credit balance read from the "amount" JSON key as a double.
 */
using Newtonsoft.Json;

namespace FennoNo.SmartJobManager.Library.ApiModels
{
	public class CreditBalance
	{
		[JsonProperty(PropertyName = "amount")]
		public double Amount { get; set; }
	}
}
