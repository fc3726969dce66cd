/*
 * Immutable base for one balance row: a name, a formatted balance, a tooltip and a flag for
 * whether the balance is positive.
 */
namespace FennoNo.SmartJobManager.Library.ViewModels
{
	public class BalanceViewModel
	{
		public BalanceViewModel(string name, string balance, string tooltip, bool isBalancePositive)
		{
			Name = name;
			Balance = balance;
			Tooltip = tooltip;
			IsBalancePositive = isBalancePositive;
		}

		public string Name { get; }
		public string Balance { get; }
		public string Tooltip { get; }
		public bool IsBalancePositive { get; }
	}
}
