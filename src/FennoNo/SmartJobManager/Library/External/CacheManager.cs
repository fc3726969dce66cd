/*
 * Keeps an in-memory snapshot of the signed-in user's accounts, the project list, whether projects
 * are enabled on the server, and the user's price list, so later code can read them without
 * another server call. The external-mode update pulls from the current session and the API caller
 * and reports the outcome through its return value and IsOnline. The normal-mode update copies
 * accounts from the session user and takes its project list from the caller, and UpdateAllAsync
 * fetches that list first. User and Projects are created once and then refilled in place, so code
 * holding those references sees each refresh.
 */
using log4net;
using FennoNo.SmartJobManager.Library.ApiCaller;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Library.Extensions;
using FennoNo.SmartJobManager.Library.Search;
using FennoNo.SmartJobManager.Library.Session;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ModelsUser = FennoNo.SmartJobManager.Library.ApiModels.User;

namespace FennoNo.SmartJobManager.Library.External
{
    /// <summary>
    /// Provides methods for updating <see cref="User">User</see> <see cref="Accounts">information</see> and <see cref="Project">projects</see>.
    /// </summary>
    public class CacheManager
    {
        #region Properties

        /// <summary>
        /// Instance of <see cref="CacheManager">cache manager</see>.
        /// </summary>
        public static CacheManager Instance { get; } = new CacheManager();

        /// <summary>
        /// Current user <see cref="Accounts">information</see>.
        /// </summary>
        public ModelsUser User { get; }

        /// <summary>
        /// Projects available to current user.
        /// </summary>
        public List<Project> Projects { get; }

        /// <summary>
        /// Indicates whether projects are enabled on the server.
        /// </summary>
        public bool AreProjectsEnabled { get; private set; }

        /// <summary>
        /// Price list for the cached user id, replaced at the end of each external or normal update
        /// that gets that far; it stays null until one does.
        /// </summary>
        public UserPriceList PriceList { get; private set; }

        /// <summary>
        /// Indicates whether last update was successful.
        /// </summary>
        public bool IsOnline = true;

        #endregion Properties

        #region Fields

        private readonly ILog _log;
        #endregion Fields

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="CacheManager"> cache manager</see> class.
        /// </summary>
        public CacheManager()
        {
            _log = LogManager.GetLogger(typeof(CacheManager));
            // User and Projects are never reassigned after this; the update methods only change
            // their contents, so both objects must exist before any update runs.
            User = new ModelsUser();
            Projects = new List<Project>();
        }

        #endregion Constructor

        #region Methods

        /// <summary>
        /// Asynchronously updates data in external mode. Takes latest data from current session.
        /// </summary>
        /// <returns>Task.</returns>
        public async Task<bool> UpdateInExternalModeAsync()
        {
            // Any failure inside the block, including one from an API call, is caught below:
            // IsOnline becomes false and false is returned, while anything already written before
            // the failure stays cached, for example a refreshed Projects list before a failing
            // price-list call.
            try
            {
                // With no live session the cache is left as it was and false is returned, so
                // callers keep working with the previous data.
                if (!SessionManager.IsConnected || SessionManager.CurrentSession == null)
                {
                    _log.Warn("Disconnected from the server, data from the last update will be used.");
                    IsOnline = false;
                    return false;
                }

                IsOnline = true;

                // Id and Policies are set before the account update, which is handed this same
                // cached User object; logging afterwards reads the cached User, not the session
                // user as in normal mode.
                User.Id = SessionManager.CurrentSession.User.Id;
                User.Policies = SessionManager.CurrentSession.User.Policies;

                await ApiCallerAccessor.Caller.UpdateUserAccounts(User, false);

                LogCreditAndQuota(User);

                _log.Debug("Accounts cache updated.");

                var projects = await ApiCallerAccessor.Caller.GetProjects(100, null, SearchMode.Contains, SearchProperty.Code); 
                // The list is cleared even when the server returns null, so a null result leaves
                // Projects empty rather than keeping old entries.
                Projects.Clear();
                if (projects != null)
                {
                    Projects.AddRange(projects);
                }

                // A missing CurrentServerInfo counts as projects disabled.
                AreProjectsEnabled = SessionManager.CurrentServerInfo != null && SessionManager.CurrentServerInfo.Projects.Enabled;
                _log.Debug($"Cached AreProjectsEnabled set to {AreProjectsEnabled}");

                _log.Debug("Projects cache updated.");

                PriceList = await ApiCallerAccessor.Caller.GetPriceList(User.Id);
                _log.Debug("PriceList cache updated.");
                return true;
            }
            catch (Exception e)
            {
                IsOnline = false;
                _log.Warn("Cache update error, data from the last update will be used.", e, false);
                return false;
            }
        }

        /// <summary>
        /// Updates user information with the data given.
        /// Updates projects depending on the projects state of the current server.
        /// </summary>
        /// <param name="projects">List of projects to be updated.</param> 
        public async Task UpdateInNormalModeAsync(List<Project> projects)
        {
            // Needs a non-null CurrentSession. There is no connection check or catch here, so a
            // null session or a failing price-list call reaches the caller as an exception, and
            // IsOnline is left unchanged.
            var user = SessionManager.CurrentSession.User;
                
            User.Id = user.Id;
            User.Policies = user.Policies;
            User.HasCreditEnabled = user.HasCreditEnabled;
            User.HasQuotaEnabled = user.HasQuotaEnabled;

            LogCreditAndQuota(user);

            // The session user's Accounts reference is assigned directly rather than rebuilt.
            User.Accounts = user.Accounts;

            _log.Debug("Accounts cache updated.");

            // Projects becomes exactly the list passed in; null or an empty list clears the cache.
            Projects.Clear();
            if (projects != null)
            {
                Projects.AddRange(projects);
            }

            AreProjectsEnabled = SessionManager.CurrentServerInfo != null && SessionManager.CurrentServerInfo.Projects.Enabled;
            _log.Debug($"Cached AreProjectsEnabled set to {AreProjectsEnabled}");

            _log.Debug("Projects cache updated.");

            PriceList = await ApiCallerAccessor.Caller.GetPriceList(User.Id);
            _log.Debug("PriceList cache updated.");
        }

        /// <summary>
        /// Updates user information and fetches projects from server.
        /// </summary>
        public async Task UpdateAllAsync()
        {
            // Starts empty so that, when the server has projects disabled, the normal-mode update
            // clears the cached projects instead of keeping old ones.
            var projects = new List<Project>();

            // CurrentServerInfo must be non-null here, since it is read without a check; a null
            // result from GetProjects is handled by the null check in the normal-mode update.
            if (SessionManager.CurrentServerInfo.Projects.Enabled)
            {
                projects = await  ApiCallerAccessor.Caller.GetProjects(100, null, SearchMode.Contains, SearchProperty.Code);
            }

            await UpdateInNormalModeAsync(projects);
        }

        /// <summary>
        /// Refreshes only the account part of the normal-mode update from the current session;
        /// projects, the projects flag and the price list keep their values. CurrentSession must be
        /// non-null.
        /// </summary>
        public void UpdateAccountsOnly()
        {
            var user = SessionManager.CurrentSession.User;

            User.Id = user.Id;
            User.Policies = user.Policies;
            User.HasCreditEnabled = user.HasCreditEnabled;
            User.HasQuotaEnabled = user.HasQuotaEnabled;

            LogCreditAndQuota(user);

            User.Accounts = user.Accounts;

            _log.Debug("Accounts cache updated.");
        }

        /// <summary>
        /// Lowers the cached limits of one account by a job's cost without contacting the server.
        /// The reference must match exactly one cached account, because Single throws on none or
        /// several. Null limits are left untouched, types other than credit, quota and costCenter
        /// change nothing, and nothing clamps a limit at zero.
        /// </summary>
        public void DecreaseAccountLimitsOffline(Job job, string accountReference)
        {
            var account = User.Accounts.Single(x => x.Reference == accountReference);

            if (account.Type == "credit")
            {
                if (account.Limits?.Price != null)
                {
                    // The larger end of the price range is charged: Min 2.0 and Max 3.5 subtract
                    // 3.5; when Max is not above Min, Min is used.
                    var price = job.PriceRange.Max > job.PriceRange.Min ? job.PriceRange.Max : job.PriceRange.Min;                                
                    account.Limits.Price -= price;
                }
            }
            else if (account.Type == "quota" || account.Type == "costCenter")
            {
                if (account.Limits != null)
                {
                    if (account.Limits.Total != null)
                    {
                        // For a 10-page job with 3 colour pages, Total drops by 10, Color by 3 and
                        // Mono by 10 - 3 = 7.
                        account.Limits.Total -= job.PageCount;
                    }

                    if (account.Limits.Color != null)
                    {
                        account.Limits.Color -= job.ColorCount;
                    }

                    if (account.Limits.Mono != null)
                    {
                        account.Limits.Mono -= job.PageCount - job.ColorCount;
                    }

                    if (account.Limits.Price != null)
                    {
                        var price = job.PriceRange.Max > job.PriceRange.Min ? job.PriceRange.Max : job.PriceRange.Min;
                        account.Limits.Price -= price;
                    }
                }
            }
        }

        /// <summary>
        /// Only writes debug lines; the balance line appears only when one of the user's balances
        /// carries CreditInfo, and just the first such balance is logged.
        /// </summary>
        private void LogCreditAndQuota(ModelsUser user)
        {
            _log.Debug($"Cached HasCreditEnabled set to {user.HasCreditEnabled}");

            var credit = user.Balances.Select(x => x.BalanceInfo).OfType<CreditInfo>().FirstOrDefault();
            if (credit != null)
            {
                _log.Debug($"Cached first credit balance is {credit.Balance?.Amount}");
            }

            _log.Debug($"Cached HasQuotaEnabled set to {user.HasQuotaEnabled}");
        }

        #endregion Methods
    }

    /// <summary>
    /// Represents result of job validation.
    /// </summary>
    public class JobValidationResult
    {
        /// <summary>
        /// The job requires user action.
        /// </summary>
        public bool InteractionNeeded;

        /// <summary>
        /// Id of the <see cref="Project">project</see> to which to assign the <see cref="Job">job</see>.
        /// </summary>
        public int? ProjectId;

        /// <summary>
        /// Account type.
        /// </summary>
        public string AccountType;

        /// <summary>
        /// Account reference.
        /// </summary>
        public string AccountReference;


        /// <summary>
        /// The reject reason.
        /// </summary>
        public VELRENIA.Common.InterprocessMessages.RejectReason? RejectReason;

        /// <summary>
        /// Server status.
        /// </summary>
        public bool ServerIsOnline;
    }
}
