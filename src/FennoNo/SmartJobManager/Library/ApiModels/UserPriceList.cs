/*
 * Per-counter prices as doubles, with a version number for the price list.
 */
using System.Collections.Generic;

namespace FennoNo.SmartJobManager.Library.ApiModels
{
	public class UserPriceList
	{
		public List<double> counterPrice { get; set; }

		public int version { get; set; }
	}
}
