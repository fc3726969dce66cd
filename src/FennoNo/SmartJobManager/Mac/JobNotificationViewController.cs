/*
 * Drives the popover for one waiting job. It fills the project and account tables, then decides
 * from the account count, account limits and the server's project setting whether the user must
 * pick an account, a project, or both. It exposes that decision as computed properties that
 * key-value observers bind to. None of these values is stored, so page switches and table
 * selection changes re-announce them by hand with WillChangeValue and DidChangeValue. Print and
 * delete run on a background thread through JobManager and come back to the main thread only to
 * read table selections. Session end, job completion, job reset or a replaced current job close or
 * rebind the popover, and Close detaches the handlers attached here.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using AppKit;
using Foundation;
using log4net;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Library.Notification;
using FennoNo.SmartJobManager.Library.Search;
using FennoNo.SmartJobManager.Library.Session;
using FennoNo.SmartJobManager.Mac.Control;
using FennoNo.SmartJobManager.Mac.ViewModels;
using FennoNo.SmartJobManager.Mac.UiControls;

namespace FennoNo.SmartJobManager.Mac
{
    public partial class JobNotificationViewController : NSPopoverViewController<JobNotificationModel>
    {
        #region Constructors

        // Called when created from unmanaged code
        public JobNotificationViewController(IntPtr handle) : base(handle)
        {
            // Both native constructors run the same setup, so the data sources and event
            // subscriptions exist however the controller is created; only the Job constructor
            // below sets _job and Model.
            Initialize();
        }

        // Called when created directly from a XIB file
        [Export("initWithCoder:")]
        public JobNotificationViewController(NSCoder coder) : base(coder)
        {
            Initialize();
        }

        // Call to load from the XIB/NIB file
        public JobNotificationViewController(Job job) : base("JobNotificationView", null)
        {
            // Initialize runs before _job is assigned, so nothing in it may read _job.
            Initialize();

            _job = job;
            // Hooking completion and reset lets the popover close itself once the job is finished
            // or reset.
            _job.JobCompleted += Job_JobCompleted;
            _job.JobReseted += Job_JobReseted;
            // Close later detaches the job handlers through Model.ShowedJob.Job, so Model must be
            // assigned before Close can run.
            Model = new JobNotificationModel(_job);
        }

        // Shared initialization code
        private void Initialize()
        {
            _log = LogManager.GetLogger(typeof(JobNotificationViewController));
            _notificationProvider = new NotificationProvider();
            // Both events live on static managers and outlive the popover, so Close unsubscribes
            // them; without that the managers would keep this controller reachable.
            SessionManager.CurrentSession.SessionEnded += CurrentSession_SessionEnded;
            JobManager.CurrentJobUpdated += JobManager_CurrentJobUpdated;
            _projectListDataSource = new ProjectListDataSource();
            // The accounts are copied into a new list with ToList when the controller is built, so
            // accounts added later are not shown in the table.
            _accountListDataSource = new AccountListDataSource(SessionManager.CurrentSession.User.Accounts.ToList());
        }

        #endregion

        #region Const strings

        /// <summary>
        /// AppKit reports SelectedRow as -1 when no row is selected, and every selection check here
        /// compares against this value.
        /// </summary>
        private const int NoSelectedItemIndex = -1;

        // PropertyChanged const strings
        private const string IsAccountSelectionScreenActiveString = "IsAccountSelectionScreenActive";
        private const string IsPrintEnabledString = "IsPrintEnabled";
        private const string IsForwardEnabledString = "IsForwardEnabled";
        private const string IsPrintVisibleString = "IsPrintVisible";
        private const string IsForwardVisibleString = "IsForwardVisible";
        private const string IsBackVisibleString = "IsBackVisible";
        private const string IsProjectsWarningVisibleString = "IsProjectsWarningVisible";
        private const string IsSelectedAccountTextVisibleString = "IsSelectedAccountTextVisible";
        private const string SelectedAccountTextString = "SelectedAccountText";
        private const string SelectAccountOrProjectTextString = "SelectAccountOrProjectText";
        private const string NeedAccountOrProjectSelectionString = "NeedAccountOrProjectSelection";

        #endregion

        #region Private variables

        private readonly Job _job;
        private ILog _log;
        private NotificationProvider _notificationProvider;
        private SearchMode _searchMode;
        private SearchProperty _searchProperty;

        private ProjectListDataSource _projectListDataSource;
        private AccountListDataSource _accountListDataSource;
        private bool _isAccountSelectionScreenActive;

        #endregion

        #region Properties

        /// <summary>
        /// Switches between the account page and the project page. Nearly every other exported
        /// property is computed from this flag, so the setter announces all of them.
        /// </summary>
        [Export("IsAccountSelectionScreenActive")]
        public bool IsAccountSelectionScreenActive
        {
            get => _isAccountSelectionScreenActive;

            set
            {
                // All Will calls come before the assignment and all Did calls after it. A
                // dependent key left out of these lists would keep showing its old value after a
                // page switch.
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

        [Export("IsPrintEnabled")]
        public bool IsPrintEnabled
        {
            // Checks run in order: an empty project list disables printing, nothing to choose
            // enables it, and otherwise the page in view needs a selected row. Example: two
            // accounts, projects off, account page active, no row selected gives SelectedRow -1,
            // which is not greater than -1, so the result is false.
            get
            {
                if (IsProjectsWarningVisible)
                {
                    return false;
                }

                if (!NeedAccountOrProjectSelection)
                {
                    // If user doesn't need to select account nor project, print button is enabled
                    return true;
                }

                if (IsAccountSelectionScreenActive)
                {
                    // If account selection screen is active, check if an account is selected
                    return AccountTable.SelectedRow > NoSelectedItemIndex;
                }
                else
                {
                    // If project selection screen is active, check if a project is selected
                    return ProjectTable.SelectedRow > NoSelectedItemIndex;
                }
            }
        }

        [Export("IsForwardEnabled")]
        public bool IsForwardEnabled => AccountTable.SelectedRow > NoSelectedItemIndex;

        [Export("IsPrintVisible")]
        public bool IsPrintVisible => !IsAccountSelectionScreenActive || !IsForwardVisible;

        [Export("IsForwardVisible")]
        public bool IsForwardVisible => NeedAccountAndProjectSelection && IsAccountSelectionScreenActive;

        [Export("IsBackVisible")]
        public bool IsBackVisible => NeedAccountAndProjectSelection && !IsAccountSelectionScreenActive;

        [Export("IsProjectsWarningVisible")]
        public bool IsProjectsWarningVisible => SessionManager.CurrentServerInfo.Projects.Enabled && _projectListDataSource is not null && _projectListDataSource.Data.Count is 0;

        [Export("IsSelectedAccountTextVisible")]
        public bool IsSelectedAccountTextVisible => NeedAccountSelection;

        [Export("SelectedAccountText")]
        public string SelectedAccountText => GetSelectedAccount() is not null ? $"{SessionManager.LanguageController.GetTranslation("Account")} {GetSelectedAccount().Text}" : string.Empty;

        [Export("SelectAccountOrProjectText")]
        public string SelectAccountOrProjectText => NeedAccountOrProjectSelection ? SessionManager.LanguageController.GetTranslation(IsAccountSelectionScreenActive ? "SelectAccount" : "SelectProject") : string.Empty;

        [Export("UserImage")]
        public NSImage UserImage => (NSAppearance.CurrentAppearance.Name.Contains("Dark")) ? new NSImage("user_dark.png") : new NSImage("user.png");

        [Export("NeedAccountOrProjectSelection")]
        public bool NeedAccountOrProjectSelection => NeedAccountSelection || NeedProjectSelection;

        public bool NeedAccountAndProjectSelection => NeedAccountSelection && NeedProjectSelection;

        /// <summary>
        /// An account must be picked only if the job has no payment account and either several
        /// accounts exist or the only one has reached its limit. Example: one account with
        /// IsLimitReached true gives true, while one account under its limit gives false and
        /// GetSelectedAccount returns it directly.
        /// </summary>
        public bool NeedAccountSelection => _job.PaymentAccount is null
                                        && (_accountListDataSource is not null && ((_accountListDataSource.Data.Count == 1 && _accountListDataSource.Data[0].IsLimitReached) || _accountListDataSource.Data.Count > 1));

        /// <summary>
        /// A project must be picked only if projects are enabled and more than one exists. With
        /// exactly one project, GetProjectId takes it without any selection.
        /// </summary>
        public bool NeedProjectSelection => SessionManager.CurrentServerInfo.Projects.Enabled
                                        && (_projectListDataSource is not null && _projectListDataSource.Data.Count > 1);

        #endregion

        /// <summary>
        /// Wires the tables, preselects rows, chooses the opening page and restores the search
        /// settings from the session, all on the main thread.
        /// </summary>
        public override void AwakeFromNib()
        {
            base.AwakeFromNib();

            InvokeOnMainThread(() =>
            {
                #region Projects

                ProjectTable.DataSource = _projectListDataSource;
                var tableDelegate = new ProjectListTableDelegate(_projectListDataSource);
                // The delegate's selection and reload events re-announce IsPrintEnabled, which
                // reads ProjectTable.SelectedRow.
                tableDelegate.SelectedIndexChanged += ProjectTable_SelectedIndexChanged;
                tableDelegate.TableReloaded += ProjectTable_TableReloaded;
                ProjectTable.Delegate = tableDelegate;

                // If there is more than one project, preselect the first one
                if (_projectListDataSource.Data.Count > 1)
                {
                    ProjectTable.SelectRow(0, false);
                }

                #endregion

                #region Accounts

                AccountTable.DataSource = _accountListDataSource;
                var accountTableDelegate = new AccountListTableDelegate(_accountListDataSource, true);
                accountTableDelegate.SelectedIndexChanged += AccountTable_SelectedIndexChanged;
                AccountTable.Delegate = accountTableDelegate;

                if (_accountListDataSource.Data.Count > 1)
                {
                    // If more than one account, preselect first unlocked one
                    var unlockedAccount = _accountListDataSource.Data.FirstOrDefault(x => x.IsLimitReached == false);
                    // If every account has reached its limit, no row is preselected, so
                    // IsForwardEnabled stays false until the user selects a row.
                    if (unlockedAccount != null)
                    {
                        var index = _accountListDataSource.Data.IndexOf(unlockedAccount);
                        AccountTable.SelectRow(index, false);
                    }
                }

                // Show account selecion window, if account is not selected and more than 1 account is available
                IsAccountSelectionScreenActive = NeedAccountSelection;

                #endregion

                #region Search

                // Search text, property, mode and options visibility come from the session, and
                // the action handlers write them back, so the choices carry over to the next
                // popover.
                Model.ProjectSearch = SessionManager.CurrentSession.ProjectSearch;

                _searchProperty = SessionManager.CurrentSession.SearchProperty;
                // The radio states mirror the stored enums; a value outside these cases leaves
                // every radio off.
                switch (_searchProperty)
                {
                    case SearchProperty.Code:
                        CodeRadio.State = NSCellStateValue.On;
                        break;

                    case SearchProperty.Name:
                        NameRadio.State = NSCellStateValue.On;
                        break;

                    case SearchProperty.CodeOrName:
                        CodeOrNameRadio.State = NSCellStateValue.On;
                        break;
                }

                _searchMode = SessionManager.CurrentSession.SearchMode;
                switch (_searchMode)
                {
                    case SearchMode.Contains:
                        ContainsRadio.State = NSCellStateValue.On;
                        break;

                    case SearchMode.StartsWith:
                        StartsWithRadio.State = NSCellStateValue.On;
                        break;
                }

                Model.AreOptionsVisible = SessionManager.CurrentSession.AreOptionsVisible;

                // DoSearch runs only for a non-empty stored search; otherwise the data source is
                // left as it was built.
                if (!string.IsNullOrEmpty(Model.ProjectSearch))
                {
                    _projectListDataSource.DoSearch(Model.ProjectSearch, _searchMode, _searchProperty);
                }

                #endregion
            });
        }

        public override void ViewDidLoad()
        {
            base.ViewDidLoad();

            // A new CALayer carries a 1-point border with 4-point corners around the job info,
            // using a system colour that follows the appearance.
            JobInfoStackView.Layer = new CoreAnimation.CALayer();
            JobInfoStackView.Layer.BorderWidth = 1;
            JobInfoStackView.Layer.CornerRadius = 4;
            JobInfoStackView.Layer.BorderColor = NSColor.TertiaryLabelColor.CGColor;

            // Return is the key equivalent of both buttons. The visibility rules never show both
            // at once, so Return presses whichever one is showing.
            PrintButton.KeyEquivalent = "\r";
            NextButton.KeyEquivalent = "\r";

            if (!NeedAccountSelection && NeedProjectSelection)
            {
                // If user doesn't need to select account and it needs to select project
                Task.Run(() =>
                {
                    InvokeOnMainThread(() => ProjectsScroll.BecomeFirstResponder());
                });
            }
        }

        public async Task PrintWithoutUserInteractionAsync()
        {
            // The project id and account reference are read through the main-thread helpers, so
            // this may be awaited from any thread. Unlike ExecuteAction, exceptions reach the
            // caller.
            await JobManager.Print(_job, SessionManager.CurrentSession.User.Username, GetProjectIdOnMainThread(), GetAccountReferenceOnMainThread(), noUserInteraction: true);
        }

        #region Private Methods

        /// <summary>
        /// Declared async void, so callers cannot await it. Every failure, including "Cannot
        /// determine project id" thrown while reading selections, is caught and logged here, and
        /// IsLoading is cleared in finally even when the action throws.
        /// </summary>
        private async void ExecuteAction(JobManager.JobActions action)
        {
            Model.IsLoading = true;

            try
            {
                // The JobManager calls run on a thread-pool thread; the selection reads inside
                // them block that thread while they run on the main thread.
                await Task.Run(async () =>
                {
                    switch (action)
                    {
                        case JobManager.JobActions.Print:
                            await JobManager.Print(_job, SessionManager.CurrentSession.User.Username, GetProjectIdOnMainThread(), GetAccountReferenceOnMainThread(), false);
                            break;

                        case JobManager.JobActions.PrintAll:
                            await JobManager.PrintAll(_job, SessionManager.CurrentSession.User.Username, GetProjectIdOnMainThread(), GetAccountReferenceOnMainThread());
                            break;

                        case JobManager.JobActions.Delete:
                            JobManager.Delete(_job);
                            break;

                        case JobManager.JobActions.DeleteAll:
                            JobManager.DeleteAll(_job);
                            break;
                    }
                });
            }
            catch (Exception e)
            {
                _log.Error($"An unexpected error occurred in action {action}", e);
            }
            finally
            {
                Model.IsLoading = false;
            }
        }

        private int GetProjectIdOnMainThread()
        {
            var id = 0;
            // InvokeOnMainThread waits for the delegate to finish, so id holds the real result on
            // return; the initial 0 is only the starting value.
            InvokeOnMainThread(() => id = GetProjectId());
            return id;
        }

        /// <summary>
        /// Returns 0 when projects are disabled, the single project's Id when exactly one exists,
        /// and otherwise the Id at the selected row. Example: three projects with row 2 selected
        /// gives Data[2].Id, while no selection throws.
        /// </summary>
        private int GetProjectId()
        {
            if (!SessionManager.CurrentServerInfo.Projects.Enabled)
            {
                return 0;
            }

            if (_projectListDataSource.Data.Count == 1)
            {
                return _projectListDataSource.Data.Single().Id;
            }

            if (ProjectTable.SelectedRow > NoSelectedItemIndex)
            {
                // SelectedRow is nint and is cast to int to index the list.
                return _projectListDataSource.Data[(int)ProjectTable.SelectedRow].Id;
            }

            throw new Exception("Cannot determine project id");
        }

        private string GetAccountReferenceOnMainThread()
        {
            string accountReference = null;
            // The result stays null when no account is chosen or the job already has a payment
            // account.
            InvokeOnMainThread(() => accountReference = GetSelectedAccount()?.Reference);
            return accountReference;
        }

        /// <summary>
        /// Returns null when the job already has a payment account or there are no accounts. It
        /// returns the lone account when exactly one exists, whether or not it has reached its
        /// limit, and otherwise the account at the selected row or null with no selection.
        /// </summary>
        private AccountViewModel GetSelectedAccount()
        {
            if (_job.PaymentAccount != null)
            {
                return null;
            }

            if (_accountListDataSource is null)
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

            if (AccountTable.SelectedRow == NoSelectedItemIndex)
            {
                return null;
            }

            if (AccountTable.SelectedRow > NoSelectedItemIndex)
            {
                return _accountListDataSource.Data[(int)AccountTable.SelectedRow];
            }

            throw new Exception("Cannot determine account reference");
        }

        #endregion

        #region Event handlers

        private void CurrentSession_SessionEnded(object sender, EventArgs e)
        {
            // App-exit handling runs before the popover closes.
            SessionManager.OnAppExit();
            Close();
        }

        private void JobManager_CurrentJobUpdated(object sender, Job e)
        {
            // When JobManager replaces the current job, the new job's completion and reset events
            // are hooked and the model is pointed at that job.
            e.JobCompleted += Job_JobCompleted;
            e.JobReseted += Job_JobReseted;

            Model?.UpdateCurrentJob(e);
        }

        private void Job_JobReseted(object sender, EventArgs e)
        {
            Close();
        }

        private void Job_JobCompleted(object sender, EventArgs e)
        {
            if (QuestionManager.IsQuestionDisplayed)
            {
                // Do not close JobNotification if any question is displayed, because it will be closed later after answering the question
                return;
            }

            Close();
        }

        /// <summary>
        /// Disposes the project delegate on the main thread, then detaches from the static and job
        /// events, and only then closes the base popover.
        /// </summary>
        protected override void Close()
        {
            InvokeOnMainThread(() => (ProjectTable?.Delegate as ProjectListTableDelegate)?.Dispose());

            JobManager.CurrentJobUpdated -= JobManager_CurrentJobUpdated;
            if (SessionManager.CurrentSession != null)
            {
                SessionManager.CurrentSession.SessionEnded -= CurrentSession_SessionEnded;
            }

            Model.ShowedJob.Job.JobCompleted -= Job_JobCompleted;
            Model.ShowedJob.Job.JobReseted -= Job_JobReseted;

            base.Close();
        }

        private void ProjectTable_SelectedIndexChanged(object sender, nint e)
        {
            // Only IsPrintEnabled reads the project table's selection, so it is the only key
            // re-announced.
            WillChangeValue(IsPrintEnabledString);
            DidChangeValue(IsPrintEnabledString);
        }

        private void AccountTable_SelectedIndexChanged(object sender, nint e)
        {
            // The account selection feeds printing, the Next button and the selected-account text,
            // so all of those keys are re-announced.
            WillChangeValue(IsPrintEnabledString);
            WillChangeValue(IsForwardEnabledString);
            WillChangeValue(SelectedAccountTextString);
            WillChangeValue(IsSelectedAccountTextVisibleString);

            DidChangeValue(IsPrintEnabledString);
            DidChangeValue(IsForwardEnabledString);
            DidChangeValue(SelectedAccountTextString);
            DidChangeValue(IsSelectedAccountTextVisibleString);
        }

        private void ProjectTable_TableReloaded(object sender, EventArgs e)
        {
            // A reload after a search can change which row is selected, so IsPrintEnabled is
            // re-read.
            WillChangeValue(IsPrintEnabledString);
            DidChangeValue(IsPrintEnabledString);
        }

        #endregion
    }
}
