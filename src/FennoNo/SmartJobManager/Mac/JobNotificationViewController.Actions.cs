/*
 * Handles the actions sent by the XIB's buttons, radios and search field. The search radios store
 * their Tag as the new search mode or property in both the controller and the session, then
 * refilter the project list after resetting the delegate's favourite collection. Next and Back
 * flip between the account and project pages. Print and Delete pick the single-job or all-jobs
 * action from the apply-to-all checkbox, and the remaining handlers toggle view-model flags.
 */
using AppKit;
using Foundation;
using FennoNo.SmartJobManager.Library.Notification;
using FennoNo.SmartJobManager.Library.Session;
using FennoNo.SmartJobManager.Mac.Control;

namespace FennoNo.SmartJobManager.Mac
{
    public partial class JobNotificationViewController
    {
        #region Actions

        /// <summary>
        /// Selects advanced search mode, then reloads project table data
        /// </summary>
        [Action("AdvancedSearchModeSelected:")]
        private void AdvancedSearchModeSelected(NSObject sender)
        {
            // The Tag is cast through int to SearchMode, so each radio's Tag in the XIB must equal
            // a SearchMode value.
            _searchMode = (Library.Search.SearchMode)(int)((NSButton)sender).Tag;
            SessionManager.CurrentSession.SearchMode = _searchMode;
            (ProjectTable.Delegate as ProjectListTableDelegate).ResetFavouriteCollection();
            // Refilters with the current search text and property, combined with the new mode.
            _projectListDataSource.DoSearch(Model.ProjectSearch, _searchMode, _searchProperty);
        }

        /// <summary>
        /// Selects advanced search property, then reloads project table data
        /// </summary>
        [Action("AdvancedSearchPropertySelected:")]
        private void AdvancedSearchPropertySelected(NSObject sender)
        {
            // The same Tag-to-enum cast, here for SearchProperty.
            _searchProperty = (Library.Search.SearchProperty)(int)((NSButton)sender).Tag;
            SessionManager.CurrentSession.SearchProperty = _searchProperty;
            (ProjectTable.Delegate as ProjectListTableDelegate).ResetFavouriteCollection();
            _projectListDataSource.DoSearch(Model.ProjectSearch, _searchMode, _searchProperty);
        }

        /// <summary>
        /// Sets value to ViewModel property
        /// </summary>
        [Action("ApplyToAllChanged:")]
        private void ApplyToAllChanged(NSButton sender)
        {
            // Model tracks the checkbox for binding, but Print and Delete read ApplyToAll.State
            // directly.
            Model.ApplyToAllJobsSelected = sender.State == NSCellStateValue.On;
        }

        /// <summary>
        /// Changes check mark state of apply to all mark
        /// </summary>
        [Action("ApplyToAllTextClicked:")]
        private void ApplyToAllTextClicked(NSTextField sender)
        {
            // Clicking the label toggles the checkbox only while it is shown. Setting State from
            // code sends no action, so the handler is then called by hand.
            if (Model.IsApplyToAllVisible)
            {
                ApplyToAll.State = ApplyToAll.State == NSCellStateValue.On ? NSCellStateValue.Off : NSCellStateValue.On;
                ApplyToAllChanged(ApplyToAll);
            }
        }

        /// <summary>
        /// Activates the account selection screen, then moves focus to account table view
        /// </summary>
        [Action("BackButtonClicked:")]
        private void BackButtonClicked(NSObject sender)
        {
            // The setter re-announces the page-dependent properties before focus moves to the
            // accounts list.
            IsAccountSelectionScreenActive = true;
            AccountsScroll.BecomeFirstResponder();
        }

        /// <summary>
        /// Delete job based on check box value
        /// </summary>
        [Action("DeleteButtonClicked:")]
        private void DeleteButtonClicked(NSObject sender)
        {
            // Off deletes only this job; any other state, including mixed, deletes all jobs.
            ExecuteAction(ApplyToAll.State == NSCellStateValue.Off ? JobManager.JobActions.Delete : JobManager.JobActions.DeleteAll);
        }

        /// <summary>
        /// Deactivates the account selection screen, then moves focus to project table view
        /// </summary>
        [Action("NextButtonClicked:")]
        private void NextButtonClicked(NSObject sender)
        {
            // Focus moves to the projects list once the page-dependent properties have been
            // re-announced.
            IsAccountSelectionScreenActive = false;
            ProjectsScroll.BecomeFirstResponder();
        }

        /// <summary>
        /// Toggles visibility of the search options
        /// </summary>
        [Action("OptionsClicked:")]
        private void OptionsClicked(NSObject sender)
        {
            Model.AreOptionsVisible = !Model.AreOptionsVisible;
        }

        /// <summary>
        /// Prints job based on check box value
        /// </summary>
        [Action("PrintButtonClicked:")]
        private void PrintButtonClicked(NSObject sender)
        {
            // Off prints only this job; any other state prints all jobs with the same project and
            // account.
            ExecuteAction(ApplyToAll.State == NSCellStateValue.Off ? JobManager.JobActions.Print : JobManager.JobActions.PrintAll);
        }

        /// <summary>
        /// Reloads project table view data based on search being done
        /// </summary>
        [Action("ProjectSearchChanged:")]
        private void ProjectSearchChanged(NSSearchField sender)
        {
            if (_projectListDataSource != null)
            {
                (ProjectTable.Delegate as ProjectListTableDelegate).ResetFavouriteCollection();
                // Refilters with Model.ProjectSearch rather than reading the sender's text.
                _projectListDataSource.DoSearch(Model.ProjectSearch, _searchMode, _searchProperty);
            }
        }

        [Action("UserInfoClicked:")]
        private void UserInfoClicked(NSObject sender)
        {
            // The user info is shown through the NotificationProvider created in Initialize.
            _notificationProvider.ShowUserInfo();
        }
        #endregion
    }
}
