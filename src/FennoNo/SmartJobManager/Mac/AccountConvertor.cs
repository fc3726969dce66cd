/*
 * Turns account and balance data from the API into view models for list display, using one
 * AccountFormatter built with translated labels. ConvertAccount returns a single item whose flag
 * comes from the formatter's limit checks. ConvertBalance yields one credit item, or one item per
 * quota group that holds the converted per-quota counters. Account types other than credit, quota
 * and costCenter, and balance types other than credit and quota, throw ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FennoNo.SmartJobManager.Library;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Library.Session;
using FennoNo.SmartJobManager.Mac.ViewModels;

namespace FennoNo.SmartJobManager.Mac
{
	public class AccountConvertor
	{
		/// <summary>
		/// Built once per converter with the current language's labels, so a language change after
		/// construction is not reflected.
		/// </summary>
		private readonly AccountFormatter _accountFormatter;

		public AccountConvertor()
		{
			_accountFormatter = new AccountFormatter(SessionManager.LanguageController.GetTranslation("Total"), SessionManager.LanguageController.GetTranslation("Mono"),
				SessionManager.LanguageController.GetTranslation("Color"), SessionManager.LanguageController.GetTranslation("Scan"),
				SessionManager.LanguageController.GetTranslation("CreditSpent"), SessionManager.LanguageController.GetTranslation("QuotaSpent"),
				SessionManager.LanguageController.GetTranslation("TotalPages"), SessionManager.LanguageController.GetTranslation("MonoPages"),
				SessionManager.LanguageController.GetTranslation("ColorPages"), SessionManager.LanguageController.GetTranslation("QuotaCostBalance"),
				SessionManager.LanguageController.GetTranslation("ScanPages"), SessionManager.LanguageController.GetTranslation("CreditBalance"),
				SessionManager.LanguageController.GetTranslation("CreditBalanceExternal"), SessionManager.LanguageController.GetTranslation("Second"),
				SessionManager.LanguageController.GetTranslation("Seconds"), SessionManager.LanguageController.GetTranslation("Minute"),
				SessionManager.LanguageController.GetTranslation("Minutes"), SessionManager.LanguageController.GetTranslation("Hour"),
				SessionManager.LanguageController.GetTranslation("Hours"), SessionManager.LanguageController.GetTranslation("Day"),
				SessionManager.LanguageController.GetTranslation("Days"), SessionManager.LanguageController.GetTranslation("Month"),
				SessionManager.LanguageController.GetTranslation("Months"), SessionManager.LanguageController.GetTranslation("CostQuotaDescription"),
				SessionManager.LanguageController.GetTranslation("PagesQuotaDescription"), SessionManager.LanguageController.GetTranslation("LastXDaysCostQuotaDescription"),
				SessionManager.LanguageController.GetTranslation("LastXDaysPagesQuotaDescription"));
		}

		public AccountViewModel ConvertAccount(Account account)
		{
			// For credit, the flag is the formatter's credit-limit check. For quota and
			// costCenter, the flag is true only when the quota limit is reached and the formatter
			// reports printing disabled at that limit; otherwise it is false.
			switch (account.Type) {
				case "credit":
					return new AccountViewModel(account.Reference, account.Name + " " + _accountFormatter.GetCredit(account, null), _accountFormatter.IsCreditLimitReached(account, null));
				case "quota":
				case "costCenter":
					return new AccountViewModel(account.Reference, account.Name + " " + _accountFormatter.GetQuota(account, null), _accountFormatter.IsQuotaLimitReached(account, null) ? _accountFormatter.IsPrintDisabledWhenQuotaLimitReached(account) : false);
				default:
					throw new ArgumentException("Value " + account.Type + " is not supported.", nameof(Account.Type));
			}
		}

		/// <summary>
		/// This is a lazy iterator: nothing is converted, and an unsupported type does not throw,
		/// until the result is enumerated.
		/// </summary>
		public IEnumerable<BalanceViewModel> ConvertBalance(AccountBalanceInfo accountBalanceInfo)
		{
			switch (accountBalanceInfo.AccountType) {
				case "credit":
					var creditInfo = (CreditInfo)accountBalanceInfo.BalanceInfo;
					// Single() requires exactly one account for a credit balance and throws
					// otherwise. The flag is true only for a positive amount, so a zero or
					// negative balance gives false.
					yield return new CreditBalanceViewModel(_accountFormatter.GetCreditName(accountBalanceInfo.Accounts.Single()), _accountFormatter.GetCreditBalance(creditInfo),
						null, creditInfo.Balance.Amount > 0);
					break;

				case "quota":
					// Quotas with the same QuotaGroupId become one item named after the first
					// quota in that group. For example, quotas in groups 1, 1 and 2 give two
					// items, holding two counters and one counter.
					var groupedQuotas = ((QuotaInfo)accountBalanceInfo.BalanceInfo).Quotas.GroupBy(quota => quota.QuotaGroupId);

					foreach (var quotas in groupedQuotas) {
						string name = quotas.First().Name;
						yield return new QuotaBalanceViewModel(name, null, null, false, quotas.Select(ConvertQuota).ToList());
					}
					break;

				default:
					throw new ArgumentException("Value " + accountBalanceInfo.AccountType + " is not supported.", nameof(AccountBalanceInfo.AccountType));
			}
		}

		private BalanceViewModel ConvertQuota(Quota quota)
		{
			// The flag is set when limit plus boost minus counter value is above zero. For
			// example, limit 100, boost 20 and 110 used leaves 10, so the flag is true; a result
			// of exactly 0 gives false.
			return new BalanceViewModel(_accountFormatter.GetQuotaCounterName(quota), _accountFormatter.GetQuotaBalance(quota),
				_accountFormatter.GetQuotaTooltip(quota), (quota.CounterLimit + quota.TotalBoost - quota.CounterValue) > 0);
		}
	}
}
