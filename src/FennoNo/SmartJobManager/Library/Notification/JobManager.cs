/*
 * Keeps a local, observable list of held print jobs in step with the server and drives the popups
 * for it. RefreshJobs fetches the jobs, tags them and filters them, and AddJobs merges them into
 * the collection under jobsLock. Every Add or Remove on that collection raises JobsListChanged and
 * starts RecheckJobsList, which works on a background thread and keeps showing the first job while
 * jobs remain. Print, Delete and their bulk forms call the server and then unload jobs locally; on
 * failure they reset the job and reconnect the session. A processing flag allows only one popup
 * pass at a time, and _popupLock stops that pass and external jobs from showing popups at once.
 */
using log4net;
using FennoNo.SmartJobManager.Library.ApiCaller;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Library.Session;
using FennoNo.SmartJobManager.Library.UdpCaller;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace FennoNo.SmartJobManager.Library.Notification
{
    public static partial class JobManager
    {
        #region fields

        private static readonly ILog log = LogManager.GetLogger(typeof(JobManager));
        /// <summary>
        /// Guards every change to the job collection made by AddJob, AddJobs, Print, Delete and the
        /// bulk operations.
        /// </summary>
        private static object jobsLock = new object();
        /// <summary>
        /// Guards only _isProcessingJobs, so that checking and setting the flag in RecheckJobsList
        /// happen as one step.
        /// </summary>
        private static readonly object _isProcessingJobsLock = new object();
        /// <summary>
        /// Held for a whole popup pass in RecheckJobsList and in ProcessExternalJob, so the two
        /// never show job or login popups at the same time.
        /// </summary>
        private static readonly object _popupLock = new object();
        /// <summary>
        /// Set by DeleteAll() for the length of the server delete; while it is true, RefreshJobs
        /// returns without fetching.
        /// </summary>
        private static bool StopRefreshingJobs;
        /// <summary>
        /// Id of the job that a running PrintAll is anchored on; UnloadJob refuses to remove this
        /// job until PrintAll clears the value.
        /// </summary>
        private static int? CurrentJobId;
        /// <summary>
        /// Do not call this method directly please! Use the <see cref="jobsNeedingAction"/> property instead to prevent null reference!
        /// </summary>
        private static ObservableCollection<Job> _jobsNeedingAction = null;
        /// <summary>
        /// True while a background pass started by RecheckJobsList is running; extra calls made
        /// meanwhile return at once.
        /// </summary>
        private static bool _isProcessingJobs = false;
        private static INotificationProvider _notificationProvider = null;

        #endregion fields

        #region properties

        public static bool StopShowingErrorPopups { get; set; } = false;
        public static int JobCount
        {
            get
            {
                // A null result from the conversion counts as zero jobs.
                return jobsNeedingAction.TryConvertToArray()?.Length ?? 0;
            }
        }
        /// <summary>
        /// Builds one summary Job that stands for the whole list, for showing many jobs at once;
        /// with no jobs it returns an empty Job.
        /// </summary>
        public static Job MultipleJobsInfo
        {
            get
            {
                var jobsInformation = new Job();
                var jobsNeedingActionArray = jobsNeedingAction.TryConvertToArray();
                if (jobsNeedingActionArray == null || jobsNeedingActionArray.Length == 0)
                    return jobsInformation;

                jobsInformation.Name = SessionManager.LanguageController.GetTranslation("MultipleJobs");
                var distinctQueueList = jobsNeedingActionArray.Select(x => x.QueueName).Distinct();
                jobsInformation.QueueName = distinctQueueList.Count() == 1 ?
                    distinctQueueList.First() : SessionManager.LanguageController.GetTranslation("MultipleValues");
                // Pages are weighted by copies, so jobs of 3 pages × 2 copies and 5 pages × 1 copy
                // give a PageCount of 11.
                jobsInformation.PageCount = jobsNeedingActionArray.Sum(x => x.PageCount * x.Copies);
                jobsInformation.ColorCount = jobsNeedingActionArray.Sum(x => x.ColorCount * x.Copies);
                var distinctPapers = jobsNeedingActionArray.Select(x => x.Paper).Distinct();
                // -1 marks mixed paper across jobs, in the same way that a null Duplex below marks
                // mixed duplex settings.
                jobsInformation.Paper = distinctPapers.Count() == 1 ?
                    distinctPapers.First() : -1;
                var distinctDuplices = jobsNeedingActionArray.Select(x => x.Duplex).Distinct();
                jobsInformation.Duplex = distinctDuplices.Count() == 1 ? distinctDuplices.First() : null;
                // Jobs without a price are left out of all three values. With no priced jobs, All
                // over the empty set makes IsActual true, and Min and Max are 0.
                jobsInformation.PriceRange = new Price
                {
                    IsActual = jobsNeedingActionArray.Where(x => x.PriceRange != null).All(x => x.PriceRange.IsActual),
                    Min = jobsNeedingActionArray.Where(x => x.PriceRange != null).Sum(x => x.PriceRange.Min),
                    Max = jobsNeedingActionArray.Where(x => x.PriceRange != null).Sum(x => x.PriceRange.Max)
                };
                return jobsInformation;
            }
        }

        #endregion properties

        #region events

        public static event EventHandler JobsListChanged;
        public static event EventHandler<Job> CurrentJobUpdated;

        /// <summary>
        /// Created lazily with the change handler attached. The setter attaches the handler to each
        /// new collection, so a replaced collection still raises JobsListChanged and
        /// RecheckJobsList.
        /// </summary>
        private static ObservableCollection<Job> jobsNeedingAction
        {
            get
            {
                if (_jobsNeedingAction == null)
                {
                    _jobsNeedingAction = new ObservableCollection<Job>();
                    _jobsNeedingAction.CollectionChanged += _jobsNeedingAction_CollectionChanged;
                }
                return _jobsNeedingAction;
            }
            set
            {
                _jobsNeedingAction = value;
                _jobsNeedingAction.CollectionChanged += _jobsNeedingAction_CollectionChanged;
            }
        }

        /// <summary>
        /// Runs on the thread that changed the collection, often while that thread holds jobsLock.
        /// Replace and Reset actions also reach RecheckJobsList, but its loop only runs for Add and
        /// Remove.
        /// </summary>
        private static void _jobsNeedingAction_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            JobsListChanged?.Invoke(null, EventArgs.Empty);

            RecheckJobsList(e.Action);
        }

        #endregion events

        #region setup

        /// <summary>
        /// Created on first use, so nothing is built until a popup or login prompt is needed.
        /// </summary>
        private static INotificationProvider notificationProvider
        {
            get
            {
                if (_notificationProvider == null)
                    _notificationProvider = new Mac.Control.NotificationProvider();

                return _notificationProvider;
            }
        }

        #endregion setup

        #region public methods

        /// <summary>
        /// Inserting at index 0 makes the new job the one that ProcessJob shows next.
        /// </summary>
        public static void AddJob(Job job)
        {
            lock (jobsLock)
            {
                jobsNeedingAction.Insert(0, job);
            }
        }

        /// <summary>
        /// add jobs that are not yet in notification list
        /// </summary>
        /// <param name="jobs">job list from server</param>
        private static void AddJobs(List<Job> jobs)
        {
            // Merges the server list in order: replace jobs with a changed Etag, unload jobs gone
            // from the server, copy prices, insert new jobs, then sort. For example, local {1/etag
            // a, 2/etag b, 3} and server {1/etag c, 2/etag b, 4} replace 1, unload 3, keep 2 and
            // add 4.
            lock (jobsLock)
            {
                // remove old jobs (with old Etag)
                jobsNeedingAction
                    .Where(x => jobs.Any(y => y.Id == x.Id && y.Etag != x.Etag))
                    .ToList()
                    .ForEach(item =>
                    {
                        // The index is read before assignment because setting by index raises a
                        // Replace change, not Remove plus Add, so no popup pass starts for it.
                        var indexToReplace = jobsNeedingAction.IndexOf(item);
                        var replacingItem = jobs.FirstOrDefault(x => x.Id == item.Id); //less new job without JobCompletedInvocationList
                        replacingItem.SetJobCompletedInvocationList(jobsNeedingAction[indexToReplace]
                            .GetAndClearJobCompletedInvocationList()); //return old list to the new Job
                        jobsNeedingAction[indexToReplace] = replacingItem;
                    }); //remove and after finish add new job from server

                // remove jobs that are not on server (Etag is the same)
                jobsNeedingAction
                    .Where(x => !jobs.Any(y => y.Id == x.Id))
                    .ToList()
                    .ForEach(x => UnloadJob(x));

                //update prices
                UpdateJobsPrice(jobs);

                // add new jobs
                jobs
                    .Where(x => !jobsNeedingAction.Any(y => y.Id == x.Id))
                    .ToList().ForEach(x =>
                    {
                        // At this point the order does not matter, because the list is re-sorted
                        // just below.
                        jobsNeedingAction.Insert(0, x);
                    });

                // sort job list
                jobsNeedingAction =
                    new ObservableCollection<Job>(jobsNeedingAction.OrderByDescending(x => x.DateSql));

                if (jobsNeedingAction.Count > 0)
                {
                    // After the descending sort this is the job with the greatest DateSql value.
                    var newestJob = jobsNeedingAction.FirstOrDefault();
                    jobsNeedingAction.ToList().ForEach(x =>
                    {
                        x.PriceRange?.CheckActuality();
                    });
                    CurrentJobUpdated?.Invoke(null, newestJob);
                }
                else
                {
                    // With nothing left, the processing flag is cleared directly, so the next
                    // change can start a fresh pass.
                    SetProcessingJobsFinished();
                }
            }
        }

        /// <summary>
        /// Copies the server price onto each local job with a matching Id, null prices included;
        /// server jobs with no local match are skipped.
        /// </summary>
        private static void UpdateJobsPrice(List<Job> freshJobs)
        {
            foreach (var freshJob in freshJobs)
            {
                foreach (var job in jobsNeedingAction.Where(x => x.Id == freshJob.Id))
                {
                    job.PriceRange = freshJob.PriceRange;
                }
            }
        }

        /// <summary>
        /// Does nothing while DeleteAll() is running, so jobs being deleted are not fetched back in
        /// the middle of the deletion.
        /// </summary>
        public static async Task RefreshJobs(bool updateCurrentUserAccounts)
        {
            if (StopRefreshingJobs)
            {
                return;
            }
            var jobs = await ApiCallerAccessor.Caller.GetJobs();
            if (updateCurrentUserAccounts && SessionManager.IsUserLoggedIn)
            {
                await ApiCallerAccessor.Caller.UpdateCurrentUserAccounts(false);
            }
            //set popup as project
            foreach (var job in jobs)
            {
                // Jobs whose QueueId is not in SessionManager.Queues keep their required actions
                // unchanged.
                if (SessionManager.Queues.TryGetValue(job.QueueId, out var queue))
                {
                    if (queue.Client.Interaction.Project)
                        job.RequiredActions.Add(Job.RequiredAction.Project);
                }
            }
            if (UniversalSettings.AuthenticationType != UniversalSettings.AuthenticationModes.MachineSession)
            {
                // Outside machine sessions, and when the session user id is not 0, only jobs owned
                // by id 4 or by the current session user are kept; with no session, only those of id 4.
                var userId = SessionManager.CurrentSession?.UserId;
                if (userId != 0)
                {
                    jobs = jobs.Where(j => j.Owner.Id == 4 || j.Owner.Id == userId).ToList();
                }
            }

            AddJobs(jobs);
        }

        public static void ShowNotification(PopupAction act)
        {
            notificationProvider.ShowPopup(act);
        }

        /// <summary>
        /// Prints one job and removes it locally only when ManageQuestionsAsync accepts the server
        /// response.
        /// </summary>
        public static async Task Print(Job job, string username, int? project, string account, bool noUserInteraction)
        {
            try
            {
                var jobs = new List<int> { job.Id };
                // When no user is present, 500 and 400 responses are passed to the caller as
                // status codes to ignore; otherwise null is passed.
                HttpStatusCode[] ignoreErrors = noUserInteraction ? new[] { HttpStatusCode.InternalServerError, HttpStatusCode.BadRequest } : null;
                if ((await QuestionManager.ManageQuestionsAsync(await ApiCallerAccessor.Caller.PrintJobs(jobs, username, project, account, ignoreErrors))))
                {
                    lock (jobsLock)
                    {
                        UnloadJob(job);
                    }
                }
            }
            catch (SmartJobManagerApiException ex)
            {
                // A 205 response only resets the job, leaving the session alone; every other API
                // error is rethrown to the caller.
                if (ex.StatusCode == HttpStatusCode.ResetContent)
                    ResetJob(job);
                else
                    throw;
            }
            catch (System.Exception e)
            {
                log.Error("An unexpected error while printing a job.", e);
                // Any other failure resets the job and rebuilds the whole session through
                // HandleServerError.
                HandleServerError(job);
            }
        }
        /// <summary>
        /// Runs the server delete synchronously while holding jobsLock, so no refresh can merge
        /// jobs in the middle of the delete.
        /// </summary>
        public static void Delete(Job job)
        {
            var jobs = new List<int> { job.Id };
            lock (jobsLock)
            {
                try
                {
                    ApiCallerAccessor.Caller.DeleteJobs(jobs).Wait();
                    UnloadJob(job);
                }
                catch (System.Exception e)
                {
                    log.Error("An unexpected error while deleting a job.", e);
                    HandleServerError(job);
                }
            }
        }

        /// <summary>
        /// Resets the job, then disconnects before clearing the stored login data and logging out,
        /// so the blocking Connect starts from a logged-out state.
        /// </summary>
        private static void HandleServerError(Job job)
        {
            ResetJob(job);
            SessionManager.Disconnect();
            UniversalSettings.ResetUserAuthInfoSettings();
            SessionManager.UserSession?.Logout();
            SessionManager.Connect().Wait();
        }

        private static void ResetJob(Job job)
        {
            // Resets the listed instance that has the same Id, which may be a different object
            // from the one passed in; nothing happens when the Id is missing.
            jobsNeedingAction.FirstOrDefault(x => x.Id == job.Id)?.Reset();
        }

        /// <summary>
        /// Removal raises a Remove change and so a new popup pass; JobFinish is called only on the
        /// instance that was actually removed.
        /// </summary>
        private static void UnloadJob(Job job)
        {
            // Protects the job that PrintAll is anchored on from being removed by a refresh or
            // another unload before PrintAll ends.
            if (CurrentJobId.HasValue && CurrentJobId == job.Id)
                return;
            var item = jobsNeedingAction.FirstOrDefault(x => x.Id == job.Id);
            if (item != null)
            {
                jobsNeedingAction.Remove(item);
                item.JobFinish();
            }
        }

        /// <summary>
        /// Sends every job compatible with the given one in a single request, removes the others
        /// locally and unloads the anchor job last.
        /// </summary>
        public static async Task PrintAll(Job job, string username, int? project, string account)
        {
            CurrentJobId = job.Id;
            var listToPrint = new List<int>();
            PrintMultipleJobsResponse result;
            lock (jobsLock)
            {
                // Walks from the last index to the first while holding jobsLock, collecting Ids
                // only; nothing is removed here.
                for (int i = jobsNeedingAction.Count; i > 0; i--)
                {
                    var item = jobsNeedingAction[i - 1];
                    if (JobCompatible(job, item))
                    {
                        listToPrint.Add(item.Id);
                    }
                }
            }
            try
            {
                result = await ApiCallerAccessor.Caller.PrintJobs(listToPrint, username, project, account, null);
                // The anchor is left out of the bulk removal below, so it is unloaded only after
                // CurrentJobId has been cleared.
                listToPrint.Remove(job.Id);

                if (await QuestionManager.ManageQuestionsAsync(result))
                {
                    lock (jobsLock)
                    {
                        jobsNeedingAction.Where(x => listToPrint.Contains(x.Id)).ToList().ForEach(x => jobsNeedingAction.Remove(x));
                    }
                }
                // The anchor is cleared and unloaded even when ManageQuestionsAsync returns false;
                // only the other jobs depend on its result.
                CurrentJobId = null;
                lock (jobsLock)
                {
                    UnloadJob(job);
                }
            }
            catch (SmartJobManagerApiException ex)
            {
                // A 205 response only resets the job; every other API error is rethrown to the
                // caller, as in Print.
                if (ex.StatusCode == HttpStatusCode.ResetContent)
                    ResetJob(job);
                else
                    throw;
            }
            finally
            {
                CurrentJobId = null;
            }
        }

        /// <summary>
        /// Deletes every listed job on the server, then clears the local list. The Clear raises a
        /// Reset action, which starts no popup loop.
        /// </summary>
        public static void DeleteAll()
        {
            try
            {
                StopRefreshingJobs = true;
                var listToDelete = new List<int>();
                lock (jobsLock)
                {
                    listToDelete = jobsNeedingAction.Select(x => x.Id).ToList();
                }
                // With an empty list no server call is made, and the local list is still cleared.
                if (listToDelete.Count > 0)
                {
                    Task.Run(() =>
                            {
                                ApiCallerAccessor.Caller.DeleteJobs(listToDelete).Wait();
                            }).Wait();
                }
                lock (jobsLock)
                {
                    jobsNeedingAction.Clear();
                }
            }
            finally
            {
                StopRefreshingJobs = false;
            }
        }
        /// <summary>
        /// Removes all jobs compatible with the given one, both locally and on the server, then
        /// finishes the given job even if it was not in the list.
        /// </summary>
        public static void DeleteAll(Job job)
        {
            lock (jobsLock)
            {

                var listToDelete = new List<int>();

                // Iterating from the end keeps the indices still to visit valid while items are
                // removed.
                for (int i = jobsNeedingAction.Count; i > 0; i--)
                {
                    var item = jobsNeedingAction[i - 1];
                    if (JobCompatible(job, item))
                    {
                        listToDelete.Add(item.Id);
                        jobsNeedingAction.Remove(item);
                    }
                }
                Task.Run(() =>
                            {
                                ApiCallerAccessor.Caller.DeleteJobs(listToDelete).Wait();
                            }).Wait();
                job.JobFinish();
            }
        }

        /// <summary>
        /// In user-session or authentication mode with no user session, asks for login first;
        /// machine-session and unknown modes skip the prompt.
        /// </summary>
        public static void ProcessJob()
        {
            switch (UniversalSettings.AuthenticationType)
            {
                case UniversalSettings.AuthenticationModes.MachineSession:
                default:
                    break;

                case UniversalSettings.AuthenticationModes.UserList:
                case UniversalSettings.AuthenticationModes.Authentication:
                    if (SessionManager.UserSession == null)
                    {
                        notificationProvider.ShowLogin(false);
                    }
                    break;
            }

            // Shows only the first job in the list, and only when the user is logged in and the
            // server is connected.
            if (SessionManager.IsUserLoggedIn)
            {
                var job = jobsNeedingAction.FirstOrDefault();
                if (SessionManager.IsConnected && job != null)
                    notificationProvider.ShowJob(job, false);
            }
        }

        /// <summary>
        /// Removing items one by one raises a Remove change for each item, unlike Clear, so
        /// listeners and RecheckJobsList see every removal.
        /// </summary>
        public static void ClearJobs()
        {
            while (jobsNeedingAction.Count > 0)
            {
                jobsNeedingAction.RemoveAt(0);
            }
        }

        /// <summary>
        /// Starts at most one background popup pass; forceCheck lets the first iteration run even
        /// with an empty list, for example to reach the logout check.
        /// </summary>
        public static void RecheckJobsList(NotifyCollectionChangedAction collectionAction, bool forceCheck = false)
        {
            lock (_isProcessingJobsLock)
            {
                if (_isProcessingJobs)
                {
                    return;
                }
                _isProcessingJobs = true;
            }

            Task.Run(() =>
            {
                try
                {
                    lock (_popupLock)
                    {
                        // The action never changes inside the loop, so the loop ends only when the
                        // list empties or the session disconnects or logs out. The single |
                        // evaluates both operands.
                        while (
                            (jobsNeedingAction.Count > 0 |
                            forceCheck) &&
                            (collectionAction == NotifyCollectionChangedAction.Add ||
                            collectionAction == NotifyCollectionChangedAction.Remove))
                        {
                            //Only use user session when user is logged in because data in server is not refreshed yet
                            ProcessJob();

                            if (!SessionManager.IsConnected || !SessionManager.IsUserLoggedIn)
                                break;

                            // A zero session timeout with an empty list logs the user out, unless
                            // Remember Me is on and authentication info is stored.
                            if (SessionManager.UserSession != null)
                            {
                                if (TimeSpan.Compare(SessionManager.UserSession.SessionTimeout, TimeSpan.Zero) == 0)
                                {//forgot password and no jobs
                                    if (jobsNeedingAction.Count == 0)
                                    {//forgot password & no jobs
                                        if (!UniversalSettings.RememberMeOption || !UniversalSettings.HasUserAuthenticationInfo)
                                        {
                                            SessionManager.UserSession.Logout();
                                        }
                                    }
                                }
                            }

                            // Forces a full collection and waits for finalizers after each pass.
                            GC.Collect();
                            GC.WaitForPendingFinalizers();
                            GC.Collect();

                            forceCheck = false;
                        }
                    }
                }
                catch (System.Exception e)
                {
                    log.Error("Processing jobs error.", e);
                }
                finally
                {
                    // Always clears the flag, even after an exception, so later changes can start
                    // a new pass.
                    SetProcessingJobsFinished();
                }
            });
        }

        /// <summary>
        /// Force process external jobs with HoldJob
        /// </summary>
        /// <param name="job"></param>
        public static void ProcessExternalJob(Job job)
        {
            try
            {
                // When offline, the job is still shown; it is skipped only when a required login
                // leaves UserSession null.
                lock (_popupLock)
                {
                    if (!SessionManager.IsConnected)
                    {
                        log.Error("Server offline, login screen is skipped.");
                    }
                    else if (SessionManager.UserSession == null &&
                        (UniversalSettings.AuthenticationType == UniversalSettings.AuthenticationModes.Authentication
                        || UniversalSettings.AuthenticationType == UniversalSettings.AuthenticationModes.UserList))
                    {
                        notificationProvider.ShowLogin(true);
                        if (SessionManager.UserSession == null)
                        {//user not logged in
                            log.Error("User didn't login, the external job was deleted.");
                            return;
                        }
                        else
                        {
                            log.Error($"User id {SessionManager.UserSession.User.Id} name {SessionManager.UserSession.User.Username} successfully logged in.");
                        }
                    }
                    else
                    {
                        log.Error($"User id {SessionManager.CurrentSession.User.Id} name {SessionManager.CurrentSession.User.Username} already logged in.");
                    }

                    notificationProvider.ShowJob(job, true);

                    // Unlike RecheckJobsList, the zero-timeout logout here does not depend on the
                    // job list being empty.
                    if (SessionManager.UserSession != null)
                    {
                        if (TimeSpan.Compare(SessionManager.UserSession.SessionTimeout, TimeSpan.Zero) == 0)
                        {//forgot password and no jobs
                            if (!UniversalSettings.RememberMeOption || !UniversalSettings.HasUserAuthenticationInfo)
                            {
                                SessionManager.UserSession.Logout();
                            }
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                log.Error("Processing external job error.", e);
            }
        }

        /// <summary>
        /// Also called by AddJobs when a merge leaves no jobs.
        /// </summary>
        public static void SetProcessingJobsFinished()
        {
            lock (_isProcessingJobsLock)
            {
                _isProcessingJobs = false;
            }
        }

        /// <summary>
        /// Calls CheckActuality on every job's price; jobs without a price are skipped.
        /// </summary>
        public static void ClearPrice()
        {
            foreach (var item in jobsNeedingAction)
            {
                item.PriceRange?.CheckActuality();
            }
        }

        #endregion public methods

        #region enums

        /// <summary>
        /// Names the four user actions, matching Print, PrintAll, Delete and DeleteAll.
        /// </summary>
        public enum JobActions
        {
            Print, PrintAll, Delete, DeleteAll
        }

        #endregion enums
    }
}
