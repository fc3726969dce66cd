/*
 * Credit info plus the numeric id of a payment session, read from one reply.
 */
using Newtonsoft.Json;

namespace FennoNo.SmartJobManager.Library.ApiModels
{
	public class CreditPaymentSession : CreditInfo
	{
		[JsonProperty(PropertyName = "id")]
		public int Id { get; set; }
	}
}
