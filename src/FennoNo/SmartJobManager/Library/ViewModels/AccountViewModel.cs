/*
 * Immutable holder of one account's display values (reference, name, formatted balance, type,
 * limit flag), exposed through IAccountModel.
 */
namespace FennoNo.SmartJobManager.Library.ViewModels
{
	public class AccountViewModel : IAccountModel
	{
		public AccountViewModel(string reference, string name, string balance, string type, bool isLimitReached)
		{
			Reference = reference;
			Name = name;
			Balance = balance;
			Type = type;
			IsLimitReached = isLimitReached;
		}

		public string Reference { get; }
		public string Name { get; }
		public string Balance { get; }
		public string Type { get; }
		public bool IsLimitReached { get; }
	}
}
