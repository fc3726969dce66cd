/*
 * Immutable holder that pairs an account type string with its list of accounts and an untyped
 * balance object, all set once through the constructor.
 */
using System.Collections.Generic;
using FennoNo.SmartJobManager.Library.ApiModels;

namespace FennoNo.SmartJobManager.Library.ApiModels
{
	public class AccountBalanceInfo
	{
		public AccountBalanceInfo(string accountType, List<Account> accounts, object balanceInfo)
		{
			AccountType = accountType;
			Accounts = accounts;
			BalanceInfo = balanceInfo;
		}

		public string AccountType { get; }

		public List<Account> Accounts { get; }

		public object BalanceInfo { get; }

	}
}
