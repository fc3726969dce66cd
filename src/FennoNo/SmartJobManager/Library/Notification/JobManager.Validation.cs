/*
 * The rules that decide what a job needs from the user before it can be printed, and which jobs
 * can go with another one in a single print or delete request.
 */
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Library.ViewModels;
using System.Collections.Generic;

namespace FennoNo.SmartJobManager.Library.Notification
{
    public static partial class JobManager
    {
        /// <summary>
        /// A job goes in the same request as the anchor job when the anchor's choices fit it too:
        /// the same owner, the same payment account (or none) and the same need of a project.
        /// </summary>
        public static bool JobCompatible(Job anchor, Job candidate)
        {
            return anchor.Owner?.Id == candidate.Owner?.Id
                && anchor.PaymentAccount == candidate.PaymentAccount
                && anchor.RequiredActions.Contains(Job.RequiredAction.Project) == candidate.RequiredActions.Contains(Job.RequiredAction.Project);
        }

        /// <summary>
        /// An account must be picked only if the job has no payment account and either several
        /// accounts exist or the only one has reached its limit. The rule is the same for external jobs.
        /// </summary>
        public static bool NeedAccountSelection(Job job, bool isExternal, List<IAccountModel> accounts)
        {
            return job.PaymentAccount == null
                && accounts != null && ((accounts.Count == 1 && accounts[0].IsLimitReached) || accounts.Count > 1);
        }

        /// <summary>
        /// A project must be picked only if projects are enabled and more than one exists. The rule is
        /// the same for external jobs.
        /// </summary>
        public static bool NeedProjectSelection(Job job, bool isExternal, bool projectsEnabled, List<Project> projects)
        {
            return projectsEnabled && projects != null && projects.Count > 1;
        }
    }
}
