/*
 * Turns account and balance data into view models for display, formatting text through an
 * AccountFormatter built from translated labels. ConvertAccount gives one account view model with
 * a limit-reached flag, optionally measured against a job. ConvertBalance yields either a single
 * credit balance or one quota view model per quota group, each listing its quotas.
 */
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Library.Session;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FennoNo.SmartJobManager.Library.ViewModels
{
    public class AccountConvertor
    {
        private readonly AccountFormatter _accountFormatter;

        /// <summary>
        /// All labels are translated once here, so a converter keeps the language that was active
        /// when it was created; JobValidator builds a fresh one for each validation.
        /// </summary>
        public AccountConvertor()
        {
            _accountFormatter = new AccountFormatter(
                SessionManager.LanguageController.GetTranslation("Total"),
                SessionManager.LanguageController.GetTranslation("Mono"),
                SessionManager.LanguageController.GetTranslation("Color"),
                SessionManager.LanguageController.GetTranslation("Scan"),
                SessionManager.LanguageController.GetTranslation("CreditSpent"),
                SessionManager.LanguageController.GetTranslation("QuotaSpent"),
                SessionManager.LanguageController.GetTranslation("TotalPages"),
                SessionManager.LanguageController.GetTranslation("MonoPages"),
                SessionManager.LanguageController.GetTranslation("ColorPages"),
                SessionManager.LanguageController.GetTranslation("QuotaCostBalance"),
                SessionManager.LanguageController.GetTranslation("ScanPages"),
                SessionManager.LanguageController.GetTranslation("CreditBalance"),
                SessionManager.LanguageController.GetTranslation("CreditBalanceExternal"),
                SessionManager.LanguageController.GetTranslation("Second"),
                SessionManager.LanguageController.GetTranslation("Seconds"),
                SessionManager.LanguageController.GetTranslation("Minute"),
                SessionManager.LanguageController.GetTranslation("Minutes"),
                SessionManager.LanguageController.GetTranslation("Hour"),
                SessionManager.LanguageController.GetTranslation("Hours"),
                SessionManager.LanguageController.GetTranslation("Day"),
                SessionManager.LanguageController.GetTranslation("Days"),
                SessionManager.LanguageController.GetTranslation("Month"),
                SessionManager.LanguageController.GetTranslation("Months"),
                SessionManager.LanguageController.GetTranslation("CostQuotaDescription"),
                SessionManager.LanguageController.GetTranslation("PagesQuotaDescription"),
                SessionManager.LanguageController.GetTranslation("LastXDaysCostQuotaDescription"),
                SessionManager.LanguageController.GetTranslation("LastXDaysPagesQuotaDescription"));
        }

        /// <summary>
        /// Only credit, quota and costCenter are accepted; any other type throws ArgumentException.
        /// A quota or costCenter account counts as limit-reached only when its quota is exhausted
        /// and the account disables printing at that point, so an exhausted quota that still allows
        /// printing is reported as not reached.
        /// </summary>
        public AccountViewModel ConvertAccount(Account account, Job job = null)
        {
            switch (account.Type)
            {
                case "credit":
                    return new AccountViewModel(account.Reference, account.Name, _accountFormatter.GetCredit(account, job), account.Type, _accountFormatter.IsCreditLimitReached(account, job));
                case "quota":
                case "costCenter":
                    return new AccountViewModel(account.Reference, account.Name, _accountFormatter.GetQuota(account, job), account.Type, _accountFormatter.IsQuotaLimitReached(account, job) ? _accountFormatter.IsPrintDisabledWhenQuotaLimitReached(account) : false);
                default:
                    throw new ArgumentException($"Value {account.Type} is not supported.", nameof(account.Type));
            }
        }

        /// <summary>
        /// Because this is an iterator, nothing runs until the sequence is enumerated, including
        /// the unsupported-type exception. A credit balance expects exactly one account, since
        /// Single throws otherwise, and is flagged positive when the balance amount is above zero.
        /// </summary>
        public IEnumerable<BalanceViewModel> ConvertBalance(AccountBalanceInfo accountBalanceInfo)
        {
            switch (accountBalanceInfo.AccountType)
            {
                case "credit":
                {
                    var creditBalance = (CreditInfo)accountBalanceInfo.BalanceInfo;
                    yield return new CreditBalanceViewModel(_accountFormatter.GetCreditName(accountBalanceInfo.Accounts.Single()), _accountFormatter.GetCreditBalance(creditBalance), null, creditBalance.Balance.Amount > 0);
                    yield break;
                }
                case "quota":
                    break;
                default:
                    throw new ArgumentException($"Value {accountBalanceInfo.AccountType} is not supported.", nameof(accountBalanceInfo.AccountType));
            }

            var quotaBalance = (QuotaInfo)accountBalanceInfo.BalanceInfo;
            // GroupBy keeps the order in which each QuotaGroupId first appears, and each group
            // takes the name of its first quota.
            var quotaGroups = quotaBalance.Quotas.GroupBy((quota) => quota.QuotaGroupId);
            foreach (var quotaGroup in quotaGroups)
            {
                string displayName = quotaGroup.First().Name;
                yield return new QuotaBalanceViewModel(displayName, null, null, false, quotaGroup.Select(ConvertQuota).ToList());
            }
        }

        private BalanceViewModel ConvertQuota(Quota quota)
        {
            // The remaining amount is limit plus boost minus used value: limit 100, boost 20 and
            // used 110 leave 10 and flag true; used 120 leaves 0 and flags false.
            return new BalanceViewModel(_accountFormatter.GetQuotaCounterName(quota), _accountFormatter.GetQuotaBalance(quota), _accountFormatter.GetQuotaTooltip(quota), quota.CounterLimit + quota.TotalBoost - quota.CounterValue > 0);
        }
    }
}
