/*
 * Runs a popover window in which the user confirms, prints or deletes a pending print job, picking
 * an account and/or a project first when JobManager says one is needed. The job constructor calls
 * Initialize, which builds the project and account data sources, a one-shot debounce timer for
 * project search and, for external jobs, an optional inactivity timer. AwakeFromNib then binds the
 * tables to those sources, preselects rows and restores saved search settings. The exported
 * properties feed Cocoa bindings, and selection and screen changes send KVO notifications so
 * bindings re-read them. External jobs only record the user's choice on the Job and close; other
 * jobs run JobManager actions on a background task.
 */
using System;
using System.Linq;
using AppKit;
using Foundation;
using log4net;
using VELRENIA.Common.InterprocessMessages;
using FennoNo.SmartJobManager.Library;
using FennoNo.SmartJobManager.Library.ApiCaller;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Library.Extensions;
using FennoNo.SmartJobManager.Library.External;
using FennoNo.SmartJobManager.Library.Notification;
using FennoNo.SmartJobManager.Library.Search;
using FennoNo.SmartJobManager.Library.Session;
using FennoNo.SmartJobManager.Library.ViewModels;
using FennoNo.SmartJobManager.Mac.Control;
using FennoNo.SmartJobManager.Mac.UiControls;
using FennoNo.SmartJobManager.Mac.ViewModels;
using AccountViewModel = FennoNo.SmartJobManager.Mac.ViewModels.AccountViewModel;
using System.Threading.Tasks;
using System.Timers;

namespace FennoNo.SmartJobManager.Mac
{
    /// <summary>
    /// Registers the class with the Objective-C runtime under its own name, so the nib can create
    /// it and bind to its exported keys.
    /// </summary>
    [Register(nameof(JobNotificationWindowController))]
    public class JobNotificationWindowController : NSPopoverWindowController<JobNotificationModel>
    {
        /// <summary>
        /// NSTableView.SelectedRow reports -1 when no row is selected, so every "is something
        /// selected" check below compares with &gt; against this value.
        /// </summary>
        private const int NoSelectedItemIndex = -1;
        /// <summary>
        /// KVO key names built with nameof, so each one matches the Export name of its property;
        /// renaming a property keeps the notifications and the bindings in step.
        /// </summary>
        private const string IsAccountSelectionScreenActiveString = nameof(IsAccountSelectionScreenActive);
        private const string IsPrintEnabledString = nameof(IsPrintEnabled);
        private const string IsForwardEnabledString = nameof(IsForwardEnabled);
        private const string IsPrintVisibleString = nameof(IsPrintVisible);
        private const string IsForwardVisibleString = nameof(IsForwardVisible);
        private const string IsBackVisibleString = nameof(IsBackVisible);
        private const string IsProjectsWarningVisibleString = nameof(IsProjectsWarningVisible);
        private const string IsSelectedAccountTextVisibleString = nameof(IsSelectedAccountTextVisible);
        private const string SelectedAccountTextString = nameof(SelectedAccountText);
        private const string SelectAccountOrProjectTextString = nameof(SelectAccountOrProjectText);
        private const string NeedAccountOrProjectSelectionString = nameof(NeedAccountOrProjectSelection);
        /// <summary>
        /// The job on show. The job constructor subscribes to its completed and reset events, and
        /// Close unsubscribes through Model.ShowedJob.Job.
        /// </summary>
        private readonly Job _job;
        /// <summary>
        /// When true, data comes from CacheManager rather than the session, session and job-manager
        /// events are not subscribed, and Print/Delete only write the result onto the Job and
        /// close.
        /// </summary>
        private readonly bool _isExternal;
        private ILog _log;
        /// <summary>
        /// Copied from the session in AwakeFromNib for non-external jobs and changed by the option
        /// radios; passed to every DoSearch call.
        /// </summary>
        private SearchMode _searchMode;
        private SearchProperty _searchProperty;
        private ProjectListDataSource _projectListDataSource;
        private AccountListDataSource _accountListDataSource;
        private bool _isAccountSelectionScreenActive;
        /// <summary>
        /// Debounce timer for the search field; ProjectSearchChanged restarts it on each edit.
        /// </summary>
        private Timer _projectSearchedTimer;
        /// <summary>
        /// Created only for external jobs with a non-zero timeout; when it fires, it presses
        /// Delete.
        /// </summary>
        private Timer _inactivityTimeoutTimer;
        private readonly TimeSpan _inactivityTimeout;
        /// <summary>
        /// Starts as true. Only the job constructor replaces it with the cache's online state.
        /// PrintButtonClicked reads it to decide whether to lower account limits offline.
        /// </summary>
        private readonly bool _isOnline = true;

        /// <summary>
        /// Translated title format with the brand name filled in; read through the JobWindowTitle
        /// binding key.
        /// </summary>
        [Export("JobWindowTitle")]
        public string WindowTitle => string.Format(SessionManager.LanguageController.GetTranslation("JobWindowTitle"), Constants.Branding);

        /// <summary>
        /// Runtime-invoked constructors for nib and coder loading; they set no job and do not call
        /// Initialize.
        /// </summary>
        public JobNotificationWindowController(IntPtr handle) : base(handle) { }

        [Export("initWithCoder:")]
        public JobNotificationWindowController(NSCoder coder) : base(coder) { }

        /// <summary>
        /// Loads the JobNotificationWindow nib and runs Initialize, but sets no job or Model.
        /// </summary>
        public JobNotificationWindowController() : base("JobNotificationWindow")
        {
            Initialize();
        }

        /// <summary>
        /// Runs once the nib's window exists. It hooks key-window changes to pause the session
        /// timeout and gives Print and Next the Return key equivalent.
        /// </summary>
        public override void WindowDidLoad()
        {
            base.WindowDidLoad();

            Window.DidBecomeKey += Window_DidBecomeKey;

            Window.DidResignKey += Window_DidResignKey;

            PrintButton.KeyEquivalent = "\r";

            NextButton.KeyEquivalent = "\r";

            // When only a project must be chosen, the project list takes focus. Posting from a
            // pool thread back to the main thread delays the call until WindowDidLoad has
            // returned.
            if (!NeedAccountSelection && NeedProjectSelection)
            {
                Task.Run(() =>
                {
                    InvokeOnMainThread(() =>
                    {
                        ProjectsScroll.BecomeFirstResponder();
                    });
                });
            }
        }

        /// <summary>
        /// While the window is key the session timeout is stopped, and it starts again once the
        /// window loses focus, so the session cannot expire while the user is choosing. With no
        /// user session, nothing happens.
        /// </summary>
        private void Window_DidResignKey(object sender, EventArgs e)
        {
            SessionManager.UserSession?.StartSessionTimeoutTimer();
        }

        private void Window_DidBecomeKey(object sender, EventArgs e)
        {
            SessionManager.UserSession?.StopSessionTimeoutTimer();
        }

        /// <summary>
        /// Runs on the main thread, so the InvokeOnMainThread block runs inline. It relies on
        /// Initialize having created both data sources.
        /// </summary>
        public override void AwakeFromNib()
        {
            IsClosed = false;

            Window.CanHide = false;

            InvokeOnMainThread(() =>
            {
                ProjectTable.DataSource = _projectListDataSource;
                
                // The table delegates report selection changes and reloads, which can flip
                // IsPrintEnabled.
                var projectDelegate = new ProjectListTableDelegate(_projectListDataSource);
                projectDelegate.SelectedIndexChanged += ProjectTable_SelectedIndexChanged;
                projectDelegate.TableReloaded += ProjectTable_TableReloaded;
                ProjectTable.Delegate = projectDelegate;

                // The first project is preselected only when there are several. With exactly one,
                // GetProject returns it without any selection.
                if (_projectListDataSource.Data.Count > 1)
                {
                    ProjectTable.SelectRow(0, false);
                }

                AccountTable.DataSource = _accountListDataSource;

                var accountDelegate = new AccountListTableDelegate(_accountListDataSource, true);
                accountDelegate.SelectedIndexChanged += AccountTable_SelectedIndexChanged;
                AccountTable.Delegate = accountDelegate;

                // Preselects the first account whose limit is not reached. For example, with
                // accounts [limited, open, open] row 1 is selected. If every account is limited,
                // no row is selected, and Print and Next stay disabled on the account screen.
                if (_accountListDataSource.Data.Count > 1)
                {
                    var firstNotLimitedAccount = _accountListDataSource.Data.FirstOrDefault(x => !x.IsLimitReached);
                    if (firstNotLimitedAccount != null)
                    {
                        var indexOfFirstNotLimitedAccount = _accountListDataSource.Data.IndexOf(firstNotLimitedAccount);
                        AccountTable.SelectRow(indexOfFirstNotLimitedAccount, false);
                    }
                }

                // Starts on the account screen when an account is needed; the setter sends KVO for
                // every property that depends on the screen.
                IsAccountSelectionScreenActive = NeedAccountSelection;

                // Only session-backed windows restore the saved search text, property, mode and
                // options state and set the matching radios. An enum value without a case leaves
                // no radio on.
                if (!_isExternal)
                {
                    Model.ProjectSearch = SessionManager.CurrentSession.ProjectSearch;

                    _searchProperty = SessionManager.CurrentSession.SearchProperty;
                    switch (_searchProperty)
                    {
                        case SearchProperty.Code:
                            {
                                CodeRadio.State = NSCellStateValue.On;
                                break;
                            }

                        case SearchProperty.Name:
                            {
                                NameRadio.State = NSCellStateValue.On;
                                break;
                            }

                        case SearchProperty.CodeOrName:
                            {
                                CodeOrNameRadio.State = NSCellStateValue.On;
                                break;
                            }
                    }

                    _searchMode = SessionManager.CurrentSession.SearchMode;
                    switch (_searchMode)
                    {
                        case SearchMode.Contains:
                            {
                                ContainsRadio.State = NSCellStateValue.On;
                                break;
                            }

                        case SearchMode.StartsWith:
                            {
                                StartsWithRadio.State = NSCellStateValue.On;
                                break;
                            }
                    }

                    Model.AreOptionsVisible = SessionManager.CurrentSession.AreOptionsVisible;
                }

                // Reruns a restored search so the list matches the search field from the start.
                if (!string.IsNullOrEmpty(Model.ProjectSearch))
                {
                    _projectListDataSource.DoSearch(Model.ProjectSearch, _searchMode, _searchProperty);
                }
            });

            base.AwakeFromNib();
        }

        /// <summary>
        /// Raised by the API searcher, which can call back off the main thread, so the model flag
        /// that bindings watch is changed on the main thread.
        /// </summary>
        private void OnProjectSearchFinished(object sender, System.Collections.Generic.List<Project> e)
        {
            InvokeOnMainThread(() =>
            {
                Model.IsProjectSearching = false;
            });
        }

        /// <summary>
        /// An empty Will/Did pair changes nothing itself. It makes bindings re-read the getters
        /// that depend on the account selection.
        /// </summary>
        private void AccountTable_SelectedIndexChanged(object sender, nint e)
        {
            WillChangeValue(IsPrintEnabledString);
            WillChangeValue(IsForwardEnabledString);
            WillChangeValue(SelectedAccountTextString);
            WillChangeValue(IsSelectedAccountTextVisibleString);

            DidChangeValue(IsPrintEnabledString);
            DidChangeValue(IsForwardEnabledString);
            DidChangeValue(SelectedAccountTextString);
            DidChangeValue(IsSelectedAccountTextVisibleString);
        }

        /// <summary>
        /// A reload or a new selection in the project list can change the result of IsPrintEnabled,
        /// so bindings are told to re-read it.
        /// </summary>
        private void ProjectTable_TableReloaded(object sender, EventArgs e)
        {
            WillChangeValue(IsPrintEnabledString);
            DidChangeValue(IsPrintEnabledString);
        }

        private void ProjectTable_SelectedIndexChanged(object sender, nint e)
        {
            WillChangeValue(IsPrintEnabledString);
            DidChangeValue(IsPrintEnabledString);
        }

        /// <summary>
        /// Main constructor. The default TimeSpan is zero, which means no inactivity timer. The
        /// online state is read once here, and Model must be set before Initialize because later
        /// search and Close code reads it.
        /// </summary>
        public JobNotificationWindowController(Job job, bool isExternal = false, TimeSpan inactivityTimeout = new TimeSpan()) :
            base("JobNotificationWindow")
        {
            _job = job;
            _job.JobCompleted += Job_JobCompleted;
            _job.JobReseted += Job_JobReseted;
            _isExternal = isExternal;
            _isOnline = CacheManager.Instance.IsOnline;
            _inactivityTimeout = inactivityTimeout;
            Model = new JobNotificationModel(_job);
            Initialize();
        }

        /// <summary>
        /// A reset job closes the window straight away.
        /// </summary>
        private void Job_JobReseted(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// A completed job closes the window unless a question dialog is up; in that case the
        /// window stays open.
        /// </summary>
        private void Job_JobCompleted(object sender, EventArgs e)
        {
            if (QuestionManager.IsQuestionDisplayed)
            {
                return;
            }

            Close();
        }

        /// <summary>
        /// Builds everything AwakeFromNib and the handlers depend on. It must run before the nib
        /// wakes, which is why both code constructors call it.
        /// </summary>
        private void Initialize()
        {
            _log = LogManager.GetLogger(typeof(JobNotificationWindowController));

            // Only session-backed windows follow session end and current-job changes; Close
            // removes both handlers.
            if (!_isExternal)
            {
                SessionManager.CurrentSession.SessionEnded += CurrentSession_SessionEnded;

                JobManager.CurrentJobUpdated += JobManager_CurrentJobUpdated;
            }

            // One-shot 800 ms timer: it fires once after the last restart and does not repeat.
            _projectSearchedTimer = new Timer
            {
                Interval = 800,
                AutoReset = false
            };

            // Elapsed runs on a thread-pool thread, so the favourites reset and the search, which
            // touch the table delegate, are sent to the main thread.
            _projectSearchedTimer.Elapsed += (sender, e) =>
            {
                _projectSearchedTimer.Stop();
                if (_projectListDataSource != null)
                {
                    InvokeOnMainThread(() =>
                    {
                        (ProjectTable.Delegate as ProjectListTableDelegate).ResetFavouriteCollection();
                        _projectListDataSource.DoSearch(Model.ProjectSearch, _searchMode, _searchProperty);
                    });
                }
            };

            // The lambda reads ApiCallerAccessor.Caller only when the searcher calls it, not while
            // this window is being built.
            var projectsApiSearcher = new ObjectListApiSearcher<Project>(() => ApiCallerAccessor.Caller.GetProjects);
            projectsApiSearcher.SearchResultsRetrieved += OnProjectSearchFinished;
            // External jobs use cached projects and the cached user's accounts. The inactivity
            // timer keeps its default AutoReset, so a 30-second timeout gives a 30000 ms interval
            // that repeats until Close stops it.
            if (_isExternal)
            {
                _projectListDataSource = new ProjectListDataSource(projectsApiSearcher, CacheManager.Instance.Projects);
                _accountListDataSource = new AccountListDataSource(CacheManager.Instance.User.Accounts);
                if (_inactivityTimeout != TimeSpan.Zero)
                {
                    _inactivityTimeoutTimer = new Timer(_inactivityTimeout.TotalMilliseconds);
                    _inactivityTimeoutTimer.Elapsed += InactivityTimerOnElapsed;
                    _inactivityTimeoutTimer.Start();
                    _log.Info($"Inactivity timer started with interval {_inactivityTimeout}");
                }
            }
            else
            {
                // Session-backed windows load projects through the searcher alone and copy the
                // session user's accounts into a list.
                _projectListDataSource = new ProjectListDataSource(projectsApiSearcher);
                _accountListDataSource = new AccountListDataSource(SessionManager.CurrentSession.User.Accounts.ToList());
            }
        }

        /// <summary>
        /// Presses Delete on the main thread. For external jobs this sets RejectReason.Deleted and
        /// closes, and Close stops this timer.
        /// </summary>
        private void InactivityTimerOnElapsed(object sender, ElapsedEventArgs e)
        {
            _log.Info("External print request timed out and will be deleted.");
            InvokeOnMainThread(() =>
            {
                DeleteButton.PerformClick(this);
            });
        }


        /// <summary>
        /// When JobManager switches jobs, the window subscribes to the new job's completion and
        /// reset and passes it to the model.
        /// </summary>
        private void JobManager_CurrentJobUpdated(object sender, Job e)
        {
            e.JobCompleted += Job_JobCompleted;
            e.JobReseted += Job_JobReseted;
            Model?.UpdateCurrentJob(e);
        }

        /// <summary>
        /// A session end runs the app-exit handling before the window closes.
        /// </summary>
        private void CurrentSession_SessionEnded(object sender, EventArgs e)
        {
            SessionManager.OnAppExit();
            Close();
        }

        /// <summary>
        /// Hides the base Window with the typed JobNotificationWindow subclass.
        /// </summary>
        public new JobNotificationWindow Window => (JobNotificationWindow)base.Window;

        /// <summary>
        /// Can be called from timer or event threads, so UI work is sent to the main thread. The
        /// project delegate is disposed only once the window has loaded, because before that
        /// ProjectTable may not be connected.
        /// </summary>
        public override void Close()
        {
            InvokeOnMainThread(() =>
            {
                if (IsWindowLoaded)
                {
                    (ProjectTable.Delegate as ProjectListTableDelegate)?.Dispose();
                }
            });

            JobManager.CurrentJobUpdated -= JobManager_CurrentJobUpdated;

            if (SessionManager.CurrentSession != null)
            {
                SessionManager.CurrentSession.SessionEnded -= CurrentSession_SessionEnded;
            }

            Model.ShowedJob.Job.JobCompleted -= Job_JobCompleted;
            Model.ShowedJob.Job.JobReseted -= Job_JobReseted;

            // Stops the inactivity timer and removes its handler so it cannot press Delete on a
            // closed window.
            if (_isExternal && _inactivityTimeoutTimer != null)
            {
                _inactivityTimeoutTimer.Elapsed -= InactivityTimerOnElapsed;
                _inactivityTimeoutTimer.Stop();
            }

            // Set before the base close is queued, so code that checks IsClosed sees the window as
            // closing at once.
            IsClosed = true;

            InvokeOnMainThread(() =>
            {
                base.Close();
            });
        }

        /// <summary>
        /// Many exported values are derived from this flag, so the setter wraps the assignment in
        /// Will/Did notifications for each dependent key, letting bindings refresh them all
        /// together.
        /// </summary>
        [Export(IsAccountSelectionScreenActiveString)]
        public bool IsAccountSelectionScreenActive
        {
            get { return _isAccountSelectionScreenActive; }
            set
            {
                WillChangeValue(IsAccountSelectionScreenActiveString);
                WillChangeValue(IsPrintEnabledString);
                WillChangeValue(IsForwardEnabledString);
                WillChangeValue(IsPrintVisibleString);
                WillChangeValue(IsForwardVisibleString);
                WillChangeValue(IsBackVisibleString);
                WillChangeValue(IsProjectsWarningVisibleString);
                WillChangeValue(SelectAccountOrProjectTextString);
                WillChangeValue(IsSelectedAccountTextVisibleString);
                WillChangeValue(NeedAccountOrProjectSelectionString);
                _isAccountSelectionScreenActive = value;
                DidChangeValue(IsAccountSelectionScreenActiveString);
                DidChangeValue(IsPrintEnabledString);
                DidChangeValue(IsForwardEnabledString);
                DidChangeValue(IsPrintVisibleString);
                DidChangeValue(IsForwardVisibleString);
                DidChangeValue(IsBackVisibleString);
                DidChangeValue(IsProjectsWarningVisibleString);
                DidChangeValue(SelectAccountOrProjectTextString);
                DidChangeValue(IsSelectedAccountTextVisibleString);
                DidChangeValue(NeedAccountOrProjectSelectionString);
            }
        }

        /// <summary>
        /// Checked in order. The empty-projects warning always disables Print. If no choice is
        /// needed, Print is enabled. Otherwise the table on the active screen needs a selected row.
        /// For example, with both choices needed, the project screen active and no project row
        /// selected, the result is false.
        /// </summary>
        [Export(nameof(IsPrintEnabled))]
        public bool IsPrintEnabled
        {
            get
            {
                if (IsProjectsWarningVisible)
                {
                    return false;
                }

                if (!NeedAccountOrProjectSelection)
                {
                    return true;
                }

                if (IsAccountSelectionScreenActive)
                {
                    return AccountTable.SelectedRow > NoSelectedItemIndex;
                }

                return ProjectTable.SelectedRow > NoSelectedItemIndex;
            }
        }

        /// <summary>
        /// Next needs any account row, whichever screen is active.
        /// </summary>
        [Export(nameof(IsForwardEnabled))]
        public bool IsForwardEnabled => AccountTable.SelectedRow > NoSelectedItemIndex;

        /// <summary>
        /// Print is hidden only when Next is shown. When both choices are needed, Print is hidden
        /// on the account screen and shown on the project screen. When only an account is needed,
        /// Print is shown on the account screen.
        /// </summary>
        [Export(nameof(IsPrintVisible))]
        public bool IsPrintVisible => !IsAccountSelectionScreenActive || !IsForwardVisible;

        [Export(nameof(IsForwardVisible))]
        public bool IsForwardVisible => NeedAccountAndProjectSelection && IsAccountSelectionScreenActive;

        /// <summary>
        /// Back appears only on the project screen, and only when both an account and a project
        /// have to be chosen.
        /// </summary>
        [Export(nameof(IsBackVisible))]
        public bool IsBackVisible => NeedAccountAndProjectSelection && !IsAccountSelectionScreenActive;

        /// <summary>
        /// True when there is no search text, projects are enabled on the server and the project
        /// list is empty, meaning there is nothing to pick. It also turns IsPrintEnabled off.
        /// </summary>
        [Export(nameof(IsProjectsWarningVisible))]
        public bool IsProjectsWarningVisible => string.IsNullOrEmpty(Model.ProjectSearch)
                                                && SessionManager.CurrentServerInfo.Projects.Enabled
                                                && _projectListDataSource != null && _projectListDataSource.Data.Count == 0;

        [Export(nameof(IsSelectedAccountTextVisible))]
        public bool IsSelectedAccountTextVisible => NeedAccountSelection;

        /// <summary>
        /// Returns the translated "Account" label followed by the selected account's text, or an
        /// empty string when GetSelectedAccount finds none.
        /// </summary>
        [Export(SelectedAccountTextString)]
        public string SelectedAccountText
        {
            get
            {
                if (GetSelectedAccount() != null)
                {
                    return SessionManager.LanguageController.GetTranslation("Account") + " " + GetSelectedAccount().Text;
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// The prompt follows the active screen and is empty when no choice is needed.
        /// </summary>
        [Export(SelectAccountOrProjectTextString)]
        public string SelectAccountOrProjectText
        {
            get
            {
                if (!NeedAccountOrProjectSelection)
                {
                    return string.Empty;
                }

                return SessionManager.LanguageController.GetTranslation(IsAccountSelectionScreenActive ? "SelectAccount" : "SelectProject");
            }
        }

        /// <summary>
        /// Picks the dark image when the current appearance name contains "Dark"; a new NSImage is
        /// created each time the binding reads it.
        /// </summary>
        [Export("UserImage")]
        public NSImage UserImage => NSAppearance.CurrentAppearance.Name.Contains("Dark") ? new NSImage("user_dark.png") : new NSImage("user.png");

        [Export(NeedAccountOrProjectSelectionString)]
        public bool NeedAccountOrProjectSelection => NeedAccountSelection || NeedProjectSelection;

        /// <summary>
        /// Requires both choices, which is what drives the two-step Next/Back flow.
        /// </summary>
        public bool NeedAccountAndProjectSelection => NeedAccountSelection && NeedProjectSelection;
        /// <summary>
        /// Delegates the decision to JobManager, passing the job, the external flag and the current
        /// account list.
        /// </summary>
        public bool NeedAccountSelection => JobManager.NeedAccountSelection(_job, _isExternal, _accountListDataSource.Data.ToList<IAccountModel>());

        public bool NeedProjectSelection =>
                JobManager.NeedProjectSelection(_job, _isExternal, SessionManager.CurrentServerInfo.Projects.Enabled,
                    _projectListDataSource.Data);

        /// <summary>
        /// Prints with no user interaction, using the project and account read from the UI on the
        /// main thread.
        /// </summary>
        public async Task PrintWithoutUserInteractionAsync()
        {
            await JobManager.Print(_job, SessionManager.CurrentSession.User.Username, GetProjectIdOnMainThread(),
                                     GetAccountReferenceOnMainThread(), noUserInteraction: true);
        }

        /// <summary>
        /// Async void UI entry point. The loading flag covers the whole action. The JobManager work
        /// runs on a pool thread, any exception is logged, and the flag is cleared in finally even
        /// when the action fails.
        /// </summary>
        private async void ExecuteAction(JobManager.JobActions action)
        {
            Model.IsLoading = true;

            try
            {
                // The helpers called in this block read table outlets, so each one hops to the
                // main thread synchronously and hands its value back to the pool thread.
                await Task.Run(async () =>
                {
                    switch (action)
                    {
                        case JobManager.JobActions.Print:
                            {
                                await JobManager.Print(_job, SessionManager.CurrentSession.User.Username, GetProjectIdOnMainThread(),
                                              GetAccountReferenceOnMainThread(), noUserInteraction: false);
                                break;
                            }

                        case JobManager.JobActions.PrintAll:
                            {
                                await JobManager.PrintAll(_job, SessionManager.CurrentSession.User.Username, GetProjectIdOnMainThread(),
                                              GetAccountReferenceOnMainThread());
                                break;
                            }

                        case JobManager.JobActions.Delete:
                            {
                                JobManager.Delete(_job);
                                break;
                            }

                        case JobManager.JobActions.DeleteAll:
                            {
                                JobManager.DeleteAll(_job);
                                break;
                            }
                    }
                });
            }
            catch (Exception e)
            {
                _log.Error($"An unexpected error occurred in action {action}", e, false);
            }
            finally
            {
                Model.IsLoading = false;
            }
        }

        /// <summary>
        /// InvokeOnMainThread blocks until the block has run, so projectId is filled in before it
        /// is returned. Null means no project.
        /// </summary>
        private int? GetProjectIdOnMainThread()
        {
            int? projectId = null;
            InvokeOnMainThread(() =>
            {
                var project = GetProject();
                if (project != null)
                {
                    projectId = project.Id;
                }
            });
            return projectId;
        }

        /// <summary>
        /// Checked in order. Projects disabled gives null. A single project is returned even
        /// without a selection. With no table and no project needed, the result is null. A selected
        /// row gives that row's project. Otherwise it throws, and ExecuteAction's catch logs that
        /// throw for non-external jobs.
        /// </summary>
        private Project GetProject()
        {
            if (!SessionManager.CurrentServerInfo.Projects.Enabled)
            {
                return null;
            }

            if (_projectListDataSource.Data.Count == 1)
            {
                return _projectListDataSource.Data.Single();
            }

            if (ProjectTable == null && !NeedProjectSelection)
            {
                return null;
            }

            if (ProjectTable != null && ProjectTable.SelectedRow > NoSelectedItemIndex)
            {
                return _projectListDataSource.Data[(int) ProjectTable.SelectedRow];
            }

            throw new Exception("Cannot determine project id");
        }

        /// <summary>
        /// Same synchronous hop as GetProjectIdOnMainThread; null when no account applies.
        /// </summary>
        private string GetAccountReferenceOnMainThread()
        {
            string accountReference = null;
            InvokeOnMainThread(() =>
            {
                accountReference = GetSelectedAccount()?.Reference;
            });
            return accountReference;
        }

        /// <summary>
        /// A job that already has a payment account yields null, so no new reference is sent and an
        /// external job keeps its account. Otherwise the result is null for a missing or empty
        /// list, the only item in a one-item list, null when no row is selected, or else the
        /// account at the selected row.
        /// </summary>
        public AccountViewModel GetSelectedAccount()
        {
            if (_job.PaymentAccount != null)
            {
                return null;
            }

            if (_accountListDataSource == null)
            {
                return null;
            }

            if (_accountListDataSource.Data.Count == 0)
            {
                return null;
            }

            if (_accountListDataSource.Data.Count == 1)
            {
                return _accountListDataSource.Data.Single();
            }

            if (AccountTable == null || AccountTable.SelectedRow ==  NoSelectedItemIndex)
            {
                return null;
            }

            if (AccountTable.SelectedRow > NoSelectedItemIndex)
            {
                return _accountListDataSource.Data[(int)AccountTable.SelectedRow];
            }

            throw new Exception("Cannot determine account reference");
        }

        /// <summary>
        /// Outlets connected from the nib by name; they stay null until it loads, which GetProject
        /// and GetSelectedAccount check for.
        /// </summary>
        [Outlet]
        private NSScrollView AccountsScroll { get; set; }

        [Outlet]
        private NSTableView AccountTable { get; set; }

        [Outlet]
        private NSButton ApplyToAll { get; set; }

        [Outlet]
        private NSTextField ApplyToAllText { get; set; }

        [Outlet]
        private NSButton CodeOrNameRadio { get; set; }

        [Outlet]
        private NSButton CodeRadio { get; set; }

        [Outlet]
        private NSButton ContainsRadio { get; set; }

        [Outlet]
        private NSButton DeleteButton { get; set; }

        [Outlet]
        private NSStackView JobInfoStackView { get; set; }

        [Outlet]
        private NSButton NameRadio { get; set; }

        [Outlet]
        private NSButton NextButton { get; set; }

        [Outlet]
        private NSButton PrintButton { get; set; }

        [Outlet]
        private NSScrollView ProjectsScroll { get; set; }

        [Outlet]
        private NSTableView ProjectTable { get; set; }

        [Outlet]
        private NSButton StartsWithRadio { get; set; }

        /// <summary>
        /// Each radio's Tag holds the SearchMode value. The choice is saved to the session so the
        /// next window restores it, and favourites are reset before searching again with the new
        /// mode.
        /// </summary>
        [Action("AdvancedSearchModeSelected:")]
        private void AdvancedSearchModeSelected(NSObject sender)
        {
            _searchMode = (SearchMode)(int)((NSButton)sender).Tag;
            SessionManager.CurrentSession.SearchMode = _searchMode;
            (ProjectTable.Delegate as ProjectListTableDelegate).ResetFavouriteCollection();
            _projectListDataSource.DoSearch(Model.ProjectSearch, _searchMode, _searchProperty);
        }

        /// <summary>
        /// Same pattern as the mode radios, but the Tag holds a SearchProperty value.
        /// </summary>
        [Action("AdvancedSearchPropertySelected:")]
        private void AdvancedSearchPropertySelected(NSObject sender)
        {
            _searchProperty = (SearchProperty)(int)((NSButton)sender).Tag;
            SessionManager.CurrentSession.SearchProperty = _searchProperty;
            (ProjectTable.Delegate as ProjectListTableDelegate).ResetFavouriteCollection();
            _projectListDataSource.DoSearch(Model.ProjectSearch, _searchMode, _searchProperty);
        }

        /// <summary>
        /// Print and Delete read the checkbox state directly to pick the single or the All action;
        /// this only updates the model.
        /// </summary>
        [Action("ApplyToAllChanged:")]
        private void ApplyToAllChanged(NSButton sender)
        {
            Model.ApplyToAllJobsSelected = sender.State == NSCellStateValue.On;
        }

        /// <summary>
        /// Clicking the label toggles the checkbox only while Apply-to-all is visible, then follows
        /// the same path as a direct click.
        /// </summary>
        [Action("ApplyToAllTextClicked:")]
        private void ApplyToAllTextClicked(NSTextField sender)
        {
            if (Model.IsApplyToAllVisible)
            {
                ApplyToAll.State = (ApplyToAll.State == NSCellStateValue.On ? NSCellStateValue.Off : NSCellStateValue.On);
                ApplyToAllChanged(ApplyToAll);
            }
        }

        /// <summary>
        /// Back returns to the account screen and puts focus on the account list. Next does the
        /// opposite for the project list.
        /// </summary>
        [Action("BackButtonClicked:")]
        private void BackButtonClicked(NSObject sender)
        {
            IsAccountSelectionScreenActive = true;
            AccountsScroll.BecomeFirstResponder();
        }

        /// <summary>
        /// External jobs are marked deleted and closed without calling JobManager. Other jobs run
        /// Delete, or DeleteAll when Apply-to-all is on.
        /// </summary>
        [Action("DeleteButtonClicked:")]
        private void DeleteButtonClicked(NSObject sender)
        {
            if (_isExternal)
            {
                _job.RejectReason = RejectReason.Deleted;
                Close();
                return;
            }
            ExecuteAction(ApplyToAll.State == NSCellStateValue.Off ? JobManager.JobActions.Delete : JobManager.JobActions.DeleteAll);
        }

        [Action("NextButtonClicked:")]
        private void NextButtonClicked(NSObject sender)
        {
            IsAccountSelectionScreenActive = false;
            ProjectsScroll.BecomeFirstResponder();
        }

        /// <summary>
        /// A double-click prefers Print when it is shown and enabled, and otherwise advances with
        /// Next. If neither button is available, nothing happens.
        /// </summary>
        [Action("OnTableViewDoubleClicked:")]
        private void OnTableViewDoubleClicked(NSTableView sender)
        {
            if (IsPrintVisible && IsPrintEnabled)
            {
                PrintButton.PerformClick(sender);
            }
            else if (IsForwardEnabled && IsForwardVisible)
            {
                NextButton.PerformClick(sender);
            }
        }

        [Action("OptionsClicked:")]
        private void OptionsClicked(NSObject sender)
        {
            Model.AreOptionsVisible = !Model.AreOptionsVisible;
        }

        /// <summary>
        /// For an external job the choice is written onto the job and the window closes. Offline,
        /// the cached limits of the chosen account are lowered first. With no selected account, the
        /// job keeps its existing payment account.
        /// </summary>
        [Action("PrintButtonClicked:")]
        private void PrintButtonClicked(NSObject sender)
        {
            if (_isExternal)
            {
                var account = GetSelectedAccount();
                if (!_isOnline && account != null)
                {
                    CacheManager.Instance.DecreaseAccountLimitsOffline(_job, account.Reference);
                }
                _job.PaymentAccount = account?.Reference ?? _job.PaymentAccount;
                _job.Project = GetProject();

                _job.RejectReason = RejectReason.DontReject;

                Close();
                return;
            }
            ExecuteAction(ApplyToAll.State == NSCellStateValue.Off ? JobManager.JobActions.Print : JobManager.JobActions.PrintAll);
        }

        /// <summary>
        /// Restarting the timer on each edit means the search runs once, 800 ms after the last
        /// keystroke; typing "abc" quickly triggers a single search.
        /// </summary>
        [Action("ProjectSearchChanged:")]
        private void ProjectSearchChanged(NSSearchField sender)
        {
            if (_projectSearchedTimer.Enabled)
            {
                _projectSearchedTimer.Stop();
                _projectSearchedTimer.Start();
            }
            else
            {
                _projectSearchedTimer.Start();
            }
        }

        /// <summary>
        /// Disposes each connected outlet and sets it to null; any outlet still null is skipped.
        /// </summary>
        private void ReleaseDesignerOutlets()
        {
            if (AccountsScroll != null)
            {
                AccountsScroll.Dispose();
                AccountsScroll = null;
            }

            if (AccountTable != null)
            {
                AccountTable.Dispose();
                AccountTable = null;
            }

            if (ApplyToAll != null)
            {
                ApplyToAll.Dispose();
                ApplyToAll = null;
            }

            if (ApplyToAllText != null)
            {
                ApplyToAllText.Dispose();
                ApplyToAllText = null;
            }

            if (CodeOrNameRadio != null)
            {
                CodeOrNameRadio.Dispose();
                CodeOrNameRadio = null;
            }

            if (CodeRadio != null)
            {
                CodeRadio.Dispose();
                CodeRadio = null;
            }

            if (ContainsRadio != null)
            {
                ContainsRadio.Dispose();
                ContainsRadio = null;
            }

            if (DeleteButton != null)
            {
                DeleteButton.Dispose();
                DeleteButton = null;
            }

            if (JobInfoStackView != null)
            {
                JobInfoStackView.Dispose();
                JobInfoStackView = null;
            }

            if (NameRadio != null)
            {
                NameRadio.Dispose();
                NameRadio = null;
            }

            if (NextButton != null)
            {
                NextButton.Dispose();
                NextButton = null;
            }

            if (PrintButton != null)
            {
                PrintButton.Dispose();
                PrintButton = null;
            }

            if (ProjectsScroll != null)
            {
                ProjectsScroll.Dispose();
                ProjectsScroll = null;
            }

            if (ProjectTable != null)
            {
                ProjectTable.Dispose();
                ProjectTable = null;
            }

            if (StartsWithRadio != null)
            {
                StartsWithRadio.Dispose();
                StartsWithRadio = null;
            }
        }
    }
}
