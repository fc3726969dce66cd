/*
 * Decides whether an external print job may go ahead and what the caller still has to ask the
 * user, filling in a JobValidationResult. ValidateExternalJob first refreshes the CacheManager and
 * reads back whether the server is online. It then runs the offline rules (only when offline) and
 * the user policies, prices the job, converts the cached accounts against it and checks their
 * limits. Finally it works out account and project selection. Each check returns false with its
 * reason already written into the result, so the first failing check ends validation with that
 * reason in place.
 */
using VELRENIA.Common.InterprocessMessages;
using VELRENIA.Common.Settings;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Library.Notification;
using FennoNo.SmartJobManager.Library.Session;
using FennoNo.SmartJobManager.Library.ViewModels;
using System.Collections.Generic;
using System.Linq;

namespace FennoNo.SmartJobManager.Library.External
{
    internal static class JobValidator
    {
        public static log4net.ILog log = log4net.LogManager.GetLogger(typeof(JobValidator));

        public static JobValidationResult ValidateExternalJob(Job job, AccountingMode accountingMode)
        {
            JobValidationResult result = new JobValidationResult();

            // Blocks until the cache refresh in external mode completes; its boolean result is
            // what the rest of validation treats as server reachability, and it is also copied
            // into the result.
            bool isOnline = System.Threading.Tasks.Task.Run(async () =>
            {
                return await CacheManager.Instance.UpdateInExternalModeAsync();
            }).Result;
            result.ServerIsOnline = isOnline;

            if (!isOnline)
            {
                // A false here is not always a rejection: with accounting Off the offline rules
                // set DontReject and return false, so the job is accepted at once without policy,
                // price or limit checks.
                if (!ValidateOfflineRules(job, accountingMode, out result.RejectReason))
                {
                    return result;
                }
            }

            if (!ValidatePolicies(job, out result.RejectReason))
            {
                return result;
            }

            var converter = new AccountConvertor();
            
            // Pricing runs before the conversion, so each account is converted against a job that
            // already carries its PriceRange; ValidatePolicies has already rejected the job if
            // Accounts or PriceList is null.
            PriceCalculator.UpdateJobPrice(job, CacheManager.Instance.PriceList);
            var accountsForValidation = CacheManager.Instance.User.Accounts.Select((account) => converter.ConvertAccount(account, job)).ToList();

            if (!ValidateAccountLimits(accountsForValidation, out result.RejectReason))
            {
                return result;
            }

            // When interaction is needed RejectReason stays null, as left by
            // ValidateAccountLimits, so the caller can tell an accepted job (DontReject) from one
            // waiting on user selection (null).
            CalcInteractionNeeded(job, accountsForValidation, isOnline, ref result);
            if (!result.InteractionNeeded)
            {
                result.RejectReason = RejectReason.DontReject;
            }
            return result;
        }
        /// <summary>
        /// Sets InteractionNeeded when an account or project must be chosen, and pre-fills the
        /// result with the account or project whenever exactly one usable choice exists.
        /// </summary>
        private static void CalcInteractionNeeded(Job job, List<AccountViewModel> accounts, bool isOnline, ref JobValidationResult result)
        {
            result.InteractionNeeded = JobManager.NeedAccountSelection(job, true, accounts.ToList<IAccountModel>()) ||
                                        JobManager.NeedProjectSelection(job, true, CacheManager.Instance.AreProjectsEnabled, CacheManager.Instance.Projects);

            // A single account at its limit is not pre-filled, which leaves AccountReference empty
            // and so also skips the offline limit deduction below.
            if (accounts.Count == 1 && !accounts[0].IsLimitReached)
            {
                var account = accounts.Single();
                result.AccountReference = account.Reference;
                result.AccountType = account.Type;
            }

            if (CacheManager.Instance.AreProjectsEnabled && CacheManager.Instance.Projects.Count == 1)
            {
                result.ProjectId = CacheManager.Instance.Projects.Single().Id;
            }

            // Only offline jobs that need no prompt and have a pre-filled account have their usage
            // deducted from the cached account limits at this point.
            if (!result.InteractionNeeded && !isOnline && !string.IsNullOrEmpty(result.AccountReference))
            {
                log.Info("No need to select account or project, the job is printed without user interaction.");
                CacheManager.Instance.DecreaseAccountLimitsOffline(job, result.AccountReference);
            }
        }

        /// <summary>
        /// Rejects only when there is at least one account and every account has reached its limit;
        /// an empty list passes. The reason follows the account types: all credit gives Credit,
        /// none credit (quota or costCenter) gives Quota, and a mix gives CreditAndQuota, e.g. one
        /// exhausted credit and one exhausted quota account give CreditAndQuota.
        /// </summary>
        private static bool ValidateAccountLimits(List<AccountViewModel> accounts, out RejectReason? rejectReason)
        {
            rejectReason = null;
            if (accounts.Any())
            {
                if (accounts.All((account) => account.IsLimitReached))
                {
                    if (accounts.All((account) => account.Type == "credit"))
                    {
                        log.Info("All accounts types are credit and reached their limits.");
                        rejectReason = RejectReason.Credit;
                    }
                    else if (accounts.All((account) => account.Type != "credit"))
                    {
                        log.Info("All accounts types are quota and reached their limits.");
                        rejectReason = RejectReason.Quota;
                    }
                    else
                    {
                        log.Info("All credit and quota accounts reached their limits.");
                        rejectReason = RejectReason.CreditAndQuota;
                    }
                }
            }

            return !rejectReason.HasValue;
        }

        /// <summary>
        /// Branches are tried in order. Without machine-session authentication, offline printing is
        /// refused whenever accounting is on. Accounting Off yields DontReject and a false return
        /// regardless of authentication mode. OnlyOnline is refused. Any other mode returns true
        /// with a null reason, and validation continues with the remaining checks.
        /// </summary>
        private static bool ValidateOfflineRules(Job job, AccountingMode accountingMode, out RejectReason? rejectReason)
        {
            rejectReason = null;
            if (UniversalSettings.AuthenticationType != UniversalSettings.AuthenticationModes.MachineSession && accountingMode != AccountingMode.Off)
            {
                log.Info($"Offline mode is not supported for authentication mode {UniversalSettings.AuthenticationType}.");
                rejectReason = RejectReason.OfflinePrinting;
            }
            else if (accountingMode == AccountingMode.Off)
            {
                log.Info($"The job is printed without user interaction in offline mode and accounting mode {accountingMode}.");
                rejectReason = RejectReason.DontReject;
            }
            else if (accountingMode == AccountingMode.OnlyOnline)
            {
                log.Info($"Offline mode is not supported for accounting mode {accountingMode}.");
                rejectReason = RejectReason.OfflinePrinting;
            }
            return !rejectReason.HasValue;
        }

        /// <summary>
        /// The first failing rule wins. Missing policies give NoInformation, ForceBW rejects any
        /// color page, and ForceDuplex treats an unset Duplex as simplex. The final null check on
        /// accounts and price list protects the pricing and account conversion that run after this
        /// method.
        /// </summary>
        private static bool ValidatePolicies(Job job, out RejectReason? rejectReason)
        {
            rejectReason = null;
            if (CacheManager.Instance.User.Policies == null)
            {
                log.Info("Don't have information about user policies.");
                rejectReason = RejectReason.NoInformation;
            }
            else if (CacheManager.Instance.User.Policies.ForceBW && job.ColorCount > 0)
            {
                log.Info("User policy is force black and white, but there are some color pages.");
                rejectReason = RejectReason.Color;
            }
            else if (CacheManager.Instance.User.Policies.ForceDuplex && (!job.Duplex.HasValue || job.Duplex == false))
            {
                log.Info("User policy is force duplex, but the job is in simplex mode.");
                rejectReason = RejectReason.Simplex;
            }
            else if (CacheManager.Instance.User.Accounts == null || CacheManager.Instance.PriceList == null)
            {
                log.Info("Don't have information about accounts or pricelist.");
                rejectReason = RejectReason.NoInformation;
            }
            return !rejectReason.HasValue;
        }
    }
}
