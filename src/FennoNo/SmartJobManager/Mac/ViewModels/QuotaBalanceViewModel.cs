/*
 * A balance row that groups sub-rows: the table delegate draws its name as a header and one
 * balance line per SubItems entry.
 */
using System.Collections.Generic;
namespace FennoNo.SmartJobManager.Mac.ViewModels
{
	public class QuotaBalanceViewModel : BalanceViewModel
	{
		public QuotaBalanceViewModel(string name, string balance, string tooltip, bool isBalancePositive, List<BalanceViewModel> subItems) : base(name, balance, tooltip, isBalancePositive)
		{
			SubItems = subItems;
		}

		public List<BalanceViewModel> SubItems { get; }
	}
}
