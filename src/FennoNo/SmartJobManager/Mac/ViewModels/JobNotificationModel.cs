/*
 * Drives the job notification view through Cocoa bindings. It holds the job being shown and a
 * JobModel built from the job manager's combined multiple-jobs info. Each setter brackets its
 * change with WillChangeValue/DidChangeValue, including for the computed keys that depend on it.
 * Option visibility and the project search are also copied into the current session. The
 * constructor subscribes to JobManager.JobsListChanged, and OnViewClose removes that subscription,
 * so the two must be paired. Updates arriving from outside are marshalled onto the main thread
 * before any bound property changes.
 */
using System;
using Foundation;
using FennoNo.SmartJobManager.Library;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Library.Notification;
using FennoNo.SmartJobManager.Library.Session;

namespace FennoNo.SmartJobManager.Mac.ViewModels
{
	[Register("JobNotificationModel")]
	public class JobNotificationModel : NSObject, IViewModel
	{
		/// <summary>
		/// These key strings are what the setters pass to the change notifications, so each must
		/// match the corresponding Export name exactly or bound views will not refresh.
		/// </summary>
		const string ShowedJobString = "ShowedJob";
		const string MultipleJobsInfoString = "MultipleJobsInfo";
		const string ApplyToAllJobsSelectedString = "ApplyToAllJobsSelected";
		const string ShowSingleJobString = "ShowSingleJob";
		const string IsLoadingString = "IsLoading";
		const string JobCountTextString = "JobCountText";
		const string IsApplyToAllVisibleString = "IsApplyToAllVisible";
		/// <summary>
		/// A key path announced together with IsLoading, so bindings on the project table's enabled
		/// state re-read when loading starts or stops.
		/// </summary>
		const string ProjectTableEnabledString = @"ProjectTable.Enabled";
		const string AreOptionsVisibleString = "AreOptionsVisible";
		const string ShowedJobDetailsString = "ShowedJobDetails";
		const string MultipleJobsDetailsString = "MultipleJobsDetails";
		const string ProjectSearchString = "ProjectSearch"; 
		const string IsProjectSearchingString = "IsProjectSearching";

		JobModel _showedJob;
		JobModel _multipleJobsInfo;
		bool _areOptionsVisible;
		string _projectSearch;
		bool _isLoading;
		bool _isProjectSearching;

		[Export ("ShowedJob")]
		public JobModel ShowedJob {
			get {
				return _showedJob;
			}
			set {
				WillChangeValue (ShowedJobString);
				_showedJob = value;
				DidChangeValue (ShowedJobString);
			}
		}

		[Export ("MultipleJobsInfo")]
		public JobModel MultipleJobsInfo {
			get {
				return _multipleJobsInfo;
			}
			set {
				WillChangeValue (MultipleJobsInfoString);
				_multipleJobsInfo = value;
				DidChangeValue (MultipleJobsInfoString);
			}
		}

		/// <summary>
		/// Computed from the job manager's count, with no setter. The JobsListChanged handler
		/// announces this key so bindings re-evaluate it when the list changes.
		/// </summary>
		[Export ("IsApplyToAllVisible")]
		public bool IsApplyToAllVisible {
			get {
				return JobManager.JobCount > 1;
			}
		}

		bool _applyToAllJobsSelected {
			get;
			set;
		}

		[Export ("ApplyToAllJobsSelected")]
		public bool ApplyToAllJobsSelected {
			get {
				return _applyToAllJobsSelected;
			}
			// ShowSingleJob is the negation of this value, so both keys are announced around the
			// single write.
			set {
				WillChangeValue (ApplyToAllJobsSelectedString);
				WillChangeValue (ShowSingleJobString);
				_applyToAllJobsSelected = value;
				DidChangeValue (ApplyToAllJobsSelectedString);
				DidChangeValue (ShowSingleJobString);
			}
		}

		[Export ("ShowSingleJob")]
		public bool ShowSingleJob {
			get {
				return !ApplyToAllJobsSelected;
			}
		}

		[Export ("AreOptionsVisible")]
		public bool AreOptionsVisible {
			get {
				return _areOptionsVisible;
			}
			set {
				WillChangeValue (AreOptionsVisibleString);
				_areOptionsVisible = value;
				DidChangeValue (AreOptionsVisibleString);
				// The session is updated after observers are notified; it receives the value just
				// stored.
				SessionManager.CurrentSession.AreOptionsVisible = AreOptionsVisible;
			}
		}

		[Export ("ProjectSearch")]
		public string ProjectSearch {
			get {
				return _projectSearch;
			}
			set {
				WillChangeValue (ProjectSearchString);
				_projectSearch = value;
				DidChangeValue (ProjectSearchString);
				SessionManager.CurrentSession.ProjectSearch = ProjectSearch;
			}
		}

		/// <summary>
		/// Joins the translated "JobsWaiting" text and the current count with a space; for example,
		/// a count of 3 yields that text followed by " 3".
		/// </summary>
		[Export ("JobCountText")]
		public string JobCountText {
			get {
				return String.Format ("{0} {1}", Translate ("JobsWaiting"), JobManager.JobCount);
			}
		}

		[Export ("IsLoading")]
		public bool IsLoading {
			get {
				return _isLoading;
			}
			set {
				WillChangeValue (IsLoadingString);
				WillChangeValue (ProjectTableEnabledString);
				_isLoading = value;
				DidChangeValue (IsLoadingString);
				DidChangeValue (ProjectTableEnabledString);
			}
		}

		[Export ("IsProjectSearching")]
		public bool IsProjectSearching {
			get {
				return _isProjectSearching;
			}
			set {
				WillChangeValue (IsProjectSearchingString);
				_isProjectSearching = value;
				DidChangeValue (IsProjectSearchingString);
			}
		}

		/// <summary>
		/// With 4 pages, ColorCount 0, PaperFormat "A4", Duplex true and ShowPrice false, this
		/// gives: Pages text, " 4, ", BlackAndWhite text, ", A4", then ", " and the Duplex text.
		/// The paper part is left out when the format equals the translated unknown-paper text.
		/// </summary>
		[Export ("ShowedJobDetails")]
		public string ShowedJobDetails {
			get {
				return String.Format ("{0} {1}, {2}{3}{4}{5}",
					Translate ("Pages"),
					ShowedJob.PageCount,
					ShowedJob.ColorCount > 0 ? Translate ("Color") : Translate ("BlackAndWhite"),
					ShowedJob.PaperFormat != Translate ("UnknownPaperTypeText") ? ", " + ShowedJob.PaperFormat : String.Empty,
					ShowedJob.Duplex ? ", " + Translate ("Duplex") : String.Empty,
					ShowedJob.ShowPrice ? ", " + ShowedJob.Price : String.Empty);
			}
		}

		/// <summary>
		/// Same layout as ShowedJobDetails, but the paper part is also omitted when Paper is -1.
		/// </summary>
		[Export ("MultipleJobsDetails")]
		public string MultipleJobsDetails {
			get {
				return String.Format ("{0} {1}, {2}{3}{4}{5}",
					Translate ("Pages"),
					MultipleJobsInfo.PageCount,
					MultipleJobsInfo.ColorCount > 0 ? Translate ("Color") : Translate ("BlackAndWhite"),
					MultipleJobsInfo.Paper != -1 && MultipleJobsInfo.PaperFormat != Translate ("UnknownPaperTypeText") ? ", " + MultipleJobsInfo.PaperFormat : String.Empty,
					MultipleJobsInfo.Duplex ? ", " + Translate ("Duplex") : String.Empty,
					MultipleJobsInfo.ShowPrice ? ", " + MultipleJobsInfo.Price : String.Empty);
			}
		}

		/// <summary>
		/// Both JobModels are created before the subscription, so the detail getters have a model
		/// to read once events start arriving.
		/// </summary>
		public JobNotificationModel (Job job)
		{
			ShowedJob = new JobModel (job);
			MultipleJobsInfo = new JobModel (JobManager.MultipleJobsInfo);
			JobManager.JobsListChanged += JobManager_JobsListChanged;
		}

		/// <summary>
		/// Runs on the main thread because the setters fire the change notifications that bound
		/// views observe. Both models are rebuilt, since the combined info may change with the
		/// current job.
		/// </summary>
		public void UpdateCurrentJob (Job e)
		{
			InvokeOnMainThread (() => {
				ShowedJob = new JobModel (e);
				MultipleJobsInfo = new JobModel (JobManager.MultipleJobsInfo);
			});
		}

		/// <summary>
		/// The outer Will/Did pairs cover the computed keys that depend on the job list. The
		/// MultipleJobsInfo setter nests its own notification pair inside them.
		/// </summary>
		void JobManager_JobsListChanged (object sender, EventArgs e)
		{
			InvokeOnMainThread (() => {
				WillChangeValue (MultipleJobsDetailsString);
				WillChangeValue (IsApplyToAllVisibleString);
				WillChangeValue (JobCountTextString);
				MultipleJobsInfo = new JobModel (JobManager.MultipleJobsInfo);
				DidChangeValue (IsApplyToAllVisibleString);
				DidChangeValue (JobCountTextString);
				DidChangeValue (MultipleJobsDetailsString);
			});
		}

		/// <summary>
		/// Must be called when the view closes; otherwise JobManager keeps a reference to this
		/// model through the event.
		/// </summary>
		public void OnViewClose ()
		{
			JobManager.JobsListChanged -= JobManager_JobsListChanged;
		}

		/// <summary>
		/// Looks up each key through the session's language controller on every call, so the detail
		/// strings follow the current language whenever they are re-read.
		/// </summary>
		string Translate (string key)
		{
			return SessionManager.LanguageController.GetTranslation (key);
		}
	}
}
