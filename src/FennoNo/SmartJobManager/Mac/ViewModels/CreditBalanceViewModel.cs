/*
 * Adds no data to BalanceViewModel; its type alone makes the table delegate draw a credit line.
 */
namespace FennoNo.SmartJobManager.Mac.ViewModels
{
	public class CreditBalanceViewModel : BalanceViewModel
	{
		public CreditBalanceViewModel(string name, string balance, string tooltip, bool isBalancePositive) : base(name, balance, tooltip, isBalancePositive)
		{
		}
	}
}
