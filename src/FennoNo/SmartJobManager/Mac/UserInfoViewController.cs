/*
 * Drives a popover that shows the current user and their balances, and exposes
 * key-value-observable flags that the bound view uses to show or hide the login, logout, jobs and
 * server-version messages. Each flag is computed on every read from SessionManager,
 * UniversalSettings and JobManager, so nothing is cached. NotifyPropertiesChanged only raises
 * will/did change notifications so that bindings read the flags again. ViewWillAppear subscribes
 * to session, server-info and job-list events and ViewWillDisappear unsubscribes, so the handlers
 * run only while the popover is shown. ViewDidLoad and the refresh action reload the account table
 * through RefreshBalances, which sets IsLoading around the server call.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

using AppKit;
using CoreAnimation;
using Foundation;
using log4net;
using FennoNo.SmartJobManager.Library;
using FennoNo.SmartJobManager.Library.ApiCaller;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Library.Notification;
using FennoNo.SmartJobManager.Library.Session;
using FennoNo.SmartJobManager.Mac.Control;
using FennoNo.SmartJobManager.Mac.UiControls;
using FennoNo.SmartJobManager.Mac.ViewModels;

namespace FennoNo.SmartJobManager.Mac
{
	[Register("UserInfoViewController")]
	public partial class UserInfoViewController : NSPopoverViewController<UserInfoModel>
	{
		/// <summary>
		/// Key names passed to WillChangeValue and DidChangeValue; each must match the string in
		/// the matching Export attribute, or bound views will not update.
		/// </summary>
		private const string IsConnectedString = "IsConnected";
		private const string IsLoggedInString = "IsLoggedIn";
		private const string IsLoginVisibleString = "IsLoginVisible";
		private const string IsLogoutVisibleString = "IsLogoutVisible";
		private const string IsLogoutEnabledString = "IsLogoutEnabled";
		private const string IsJobsVisibleString = "IsJobsVisible";
		private const string UsernameString = "Username";
		private const string ImagePathString = "ImagePath";
		private const string IsLoadingString = "IsLoading";
		private const string IsLoginInfoVisibleString = "IsLoginInfoVisible";
		private const string IsLoginInfoDetailsVisibleString = "IsLoginInfoDetailsVisible";
		private const string LoginInfoDetailsString = "LoginInfoDetails";

		private readonly ILog _log = LogManager.GetLogger(typeof(UserInfoViewController));

		private INotificationProvider _notificationProvider;
		private bool _isLoading;

		[Export("IsLoading")]
		public bool IsLoading
		{
			get { return _isLoading; }
			// Raises notifications for IsLogoutEnabled as well, because that property reads
			// IsLoading; without the second pair the logout control would not re-enable after a
			// refresh.
			set
			{
				try {
					WillChangeValue(IsLoadingString);
					WillChangeValue(IsLogoutEnabledString);
					_isLoading = value;
					DidChangeValue(IsLoadingString);
					DidChangeValue(IsLogoutEnabledString);
				}
				catch {
					_log.Info("Handled ObjectDisposedException");
				}
			}
		}

		[Export("IsConnected")]
		public bool IsConnected { get { return SessionManager.IsConnected; } }

		/// <summary>
		/// True when connected, or when the server is not Compatible, so the info area also appears
		/// for the version message. For example, disconnected with Compatible gives false, while
		/// disconnected with Version90LowerThanMinimum gives true.
		/// </summary>
		[Export("IsLoginInfoVisible")]
		public bool IsLoginInfoVisible { get { return SessionManager.IsConnected || SessionManager.ServerCompatibility != ServerCompatibility.Compatible; } }

		/// <summary>
		/// Only the disconnected and incompatible case shows the details line, which matches the
		/// cases where LoginInfoDetails returns text.
		/// </summary>
		[Export("IsLoginInfoDetailsVisible")]
		public bool IsLoginInfoDetailsVisible { get { return !SessionManager.IsConnected && SessionManager.ServerCompatibility != ServerCompatibility.Compatible; } }

		[Export("IsLoggedIn")]
		public bool IsLoggedIn
		{
			// In MachineSession mode the user counts as logged in even with no UserSession, so the
			// login and logout links are both hidden in that mode.
			get { return UniversalSettings.AuthenticationType == UniversalSettings.AuthenticationModes.MachineSession || SessionManager.UserSession != null; }
		}

		[Export("IsLoginVisible")]
		public bool IsLoginVisible
		{
			get { return UniversalSettings.AuthenticationType != UniversalSettings.AuthenticationModes.MachineSession && SessionManager.UserSession == null; }
		}

		[Export("IsLogoutVisible")]
		public bool IsLogoutVisible
		{
			get { return UniversalSettings.AuthenticationType != UniversalSettings.AuthenticationModes.MachineSession && SessionManager.UserSession != null; }
		}

		[Export("IsLogoutEnabled")]
		public bool IsLogoutEnabled { get { return SessionManager.IsConnected && IsLoading == false; } }

		[Export("IsJobsVisible")]
		public bool IsJobsVisible { get { return IsLoggedIn && JobManager.JobCount > 0; } }

		[Export("Username")]
		public string Username
		{
			get
			{
				// The version message takes precedence over the user name and uses the same
				// condition as IsLoginInfoDetailsVisible.
				if (SessionManager.IsConnected == false && SessionManager.ServerCompatibility != ServerCompatibility.Compatible) {
					return SessionManager.LanguageController.GetTranslation("IncorrectServerVersion");
				}
				else if (IsLoggedIn) {
					// Formats the full name followed by the login in parentheses, for example
					// "Full Name (login)".
					return Model.User.Fullname + " (" + Model.User.Username + ")";
				}
				else {
					return SessionManager.LanguageController.GetTranslation("PleaseLogin");
				}
			}
		}

		[Export("LoginInfoDetails")]
		public string LoginInfoDetails
		{
			get
			{
				// When connected, no details text is shown whatever the compatibility value; an
				// enum value not listed below throws instead of returning text.
				if (SessionManager.IsConnected == false) {
					switch (SessionManager.ServerCompatibility) {
						case ServerCompatibility.Compatible:
							return null;

						case ServerCompatibility.Version82LowerThanMinimum:
							return SessionManager.LanguageController.GetTranslation("Version82LowerThanMinimum");

						case ServerCompatibility.Version90LowerThanMinimum:
							return SessionManager.LanguageController.GetTranslation("Version90LowerThanMinimum");

						default:
							throw new InvalidEnumArgumentException("ServerCompatibility", (int)SessionManager.ServerCompatibility, typeof(ServerCompatibility));
					}
				}
				return null;
			}
		}

		/// <summary>
		/// Falls back to a bundled logo whose name is built from the branding constant when no file
		/// exists at the custom logo path.
		/// </summary>
		[Export("ImagePath")]
		public string ImagePath { get { return System.IO.File.Exists(UniversalSettings.CustomLogoFilePath) ? UniversalSettings.CustomLogoFilePath : Constants.Branding + "_logo.png"; } }

		/// <summary>
		/// Picks the dark image when the current appearance name contains "Dark"; this is checked
		/// on each read and a new image is created each time.
		/// </summary>
		[Export("DocumentImage")]
		public NSImage DocumentImage { get { return NSAppearance.CurrentAppearance.Name.Contains("Dark") ? new NSImage("document_dark.png") : new NSImage("document.png"); } }

		public UserInfoViewController(IntPtr handle)
			: base(handle)
		{
			Initialize();
		}

		[Export("initWithCoder:")]
		public UserInfoViewController(NSCoder coder)
			: base(coder)
		{
			Initialize();
		}

		/// <summary>
		/// Loads the UserInfoView nib from the main bundle and builds the model from the given
		/// user.
		/// </summary>
		public UserInfoViewController(User user)
			: base("UserInfoView", NSBundle.MainBundle)
		{
			Initialize();
			Model = new UserInfoModel(user);
		}

		/// <summary>
		/// The window generation's constructor; the popover takes no messages from the service.
		/// </summary>
		public UserInfoViewController(User user, VELRENIA.Common.InterprocessMessages.MessageManager messageManager)
			: this(user)
		{
		}

		/// <summary>
		/// Every constructor calls this, so the notification provider exists before any action or
		/// login runs.
		/// </summary>
		private void Initialize()
		{
			_notificationProvider = new NotificationProvider();
		}

		public override void AwakeFromNib()
		{
			base.AwakeFromNib();

			// Gives the scroll view its own layer with no border.
			AccountsScrollView.Layer = new CALayer();
			AccountsScrollView.Layer.BorderWidth = 0;

			// Only one branding keeps the help menu item; any other Constants.Branding value hides
			// it.
			if (Constants.Branding != nameof(Constants.Brands.FennoNo)) {
				HelpMenuItem.Hidden = true;
			}
			RefreshCustomLink();
		}

		protected void RefreshCustomLink()
		{
			// Shows the server-supplied title only when it is non-empty. If a link is also set,
			// the title is styled as blue underlined text and opens the link on click. With no
			// title, the field keeps its nib value.
			if (!string.IsNullOrEmpty(ServerInfoModel.CurrentServerInfo?.DesktopClient?.Title)) {
				CustomLink.StringValue = ServerInfoModel.CurrentServerInfo.DesktopClient.Title;
				if (!string.IsNullOrEmpty(ServerInfoModel.CurrentServerInfo.DesktopClient.Link)) {
					CustomLink.AttributedStringValue = new NSAttributedString(
						CustomLink.StringValue, new NSStringAttributes {
							ForegroundColor = NSColor.Blue,
							UnderlineStyle = (int)NSUnderlineStyle.Single
						});

					// The handler reads the link again at click time, so it opens whatever
					// CurrentServerInfo holds at that moment.
					CustomLink.AddGestureRecognizer(new NSClickGestureRecognizer((_) => {
						NSWorkspace.SharedWorkspace.OpenUrl(new NSUrl(ServerInfoModel.CurrentServerInfo.DesktopClient.Link));
					}));
				}
			}
		}

		public override void ViewWillAppear()
		{
			base.ViewWillAppear();

			SessionManager.ConnectionStateChanged += SessionManager_ConnectionStateChanged;
			SessionManager.SessionChanged += SessionManager_SessionChanged;
			SessionManager.ServerInfoChanged += SessionManager_ServerInfoChanged;
			JobManager.JobsListChanged += JobManager_JobsListChanged;

			// Starts the login flow automatically on open when remember-me is on and stored
			// credentials exist.
			if (IsLoggedIn == false && UniversalSettings.RememberMeOption && UniversalSettings.HasUserAuthenticationInfo) {
				Login();
			}
		}

		public override void ViewWillDisappear()
		{
			base.ViewWillDisappear();

			SessionManager.ConnectionStateChanged -= SessionManager_ConnectionStateChanged;
			SessionManager.SessionChanged -= SessionManager_SessionChanged;
			SessionManager.ServerInfoChanged -= SessionManager_ServerInfoChanged;
			JobManager.JobsListChanged -= JobManager_JobsListChanged;

			Dispose();
		}

		public override async void ViewDidLoad()
		{
			base.ViewDidLoad();
			await RefreshBalances();
		}

		private void SessionManager_ServerInfoChanged(object sender, EventArgs e)
		{
			NotifyPropertiesChanged();
		}

		private void SessionManager_SessionChanged(object sender, EventArgs e)
		{
			NotifyPropertiesChanged();
		}

		private void SessionManager_ConnectionStateChanged(object sender, bool e)
		{
			// In machine-session mode, once connected, closes this popover and shows the menu
			// bar's current popover on the main thread. IsClosed is checked again inside the block
			// because the popover may already be closed by the time the dispatched code runs.
			if (!IsClosed && UniversalSettings.AuthenticationType == UniversalSettings.AuthenticationModes.MachineSession && SessionManager.IsConnected) {
				NSRunningApplication.CurrentApplication.InvokeOnMainThread(async () => {
					if (!IsClosed) {
						Close();
						MenuBarIcon.CurrentMenuBarIcon.ShowCurrentPopover();
					}
				});
			}

			NotifyPropertiesChanged();

			// e is the new connection state, so a fresh connection with remembered credentials
			// triggers a login.
			if (e && UniversalSettings.RememberMeOption && UniversalSettings.HasUserAuthenticationInfo) {
				Login();
			}
		}

		private void JobManager_JobsListChanged(object sender, EventArgs e)
		{
			NotifyPropertiesChanged();
		}

		/// <summary>
		/// Sends every will-notification before any did-notification, because all these derived
		/// properties depend on shared session state that has already changed.
		/// </summary>
		private void NotifyPropertiesChanged()
		{
			try {
				WillChangeValue(IsConnectedString);
				WillChangeValue(IsLoggedInString);
				WillChangeValue(IsLoginVisibleString);
				WillChangeValue(IsLogoutVisibleString);
				WillChangeValue(IsLogoutEnabledString);
				WillChangeValue(IsJobsVisibleString);
				WillChangeValue(UsernameString);
				WillChangeValue(LoginInfoDetailsString);
				WillChangeValue(IsLoginInfoVisibleString);
				WillChangeValue(IsLoginInfoDetailsVisibleString);

				DidChangeValue(IsConnectedString);
				DidChangeValue(IsLoggedInString);
				DidChangeValue(IsLoginVisibleString);
				DidChangeValue(IsLogoutVisibleString);
				DidChangeValue(IsLogoutEnabledString);
				DidChangeValue(IsJobsVisibleString);
				DidChangeValue(UsernameString);
				DidChangeValue(LoginInfoDetailsString);
				DidChangeValue(IsLoginInfoVisibleString);
				DidChangeValue(IsLoginInfoDetailsVisibleString);
			}
			catch {
				_log.Info("Handled ObjectDisposedException");
			}
		}

		private void Login()
		{
			Task.Run(() => _notificationProvider.ShowLogin(false));
		}

		/// <summary>
		/// Returns at once when not logged in. Otherwise it detaches the table's data source and
		/// delegate before the awaited server call, so the table does not query old objects in the
		/// meantime, then rebuilds both from the session user's balances. Errors are logged and
		/// leave the table detached, and IsLoading is reset in every case.
		/// </summary>
		public async Task RefreshBalances()
		{
			if (!IsLoggedIn) {
				return;
			}
			IsLoading = true;
			try {
				// releasing delegate and data source
				AccountTable.DataSource = null;
				AccountTable.Delegate = null;

				// After this completes, balances are read from SessionManager.CurrentSession, not
				// from Model.
				await ApiCallerAccessor.Caller.UpdateCurrentUserAccounts(true);

				var dataSource = new BalanceListDataSource(SessionManager.CurrentSession.User.Balances.ToList());
				AccountTable.DataSource = dataSource;
				// The delegate gets the same data source instance, so row data and cell rendering
				// stay in step.
				var tableDelegate = new BalanceListTableDelegate(dataSource, false);
				AccountTable.Delegate = tableDelegate;
			}
			catch (Exception ex) {
				_log.Error("Unexpected error occured during user accounts refresh.", ex);
			}
			finally {
				IsLoading = false;
			}
		}

		#region Actions

		partial void AboutClicked(Foundation.NSObject sender)
		{
			Task.Run(() => _notificationProvider.ShowAbout());
		}

		partial void HelpClicked(Foundation.NSObject sender)
		{
			try {
				// Passes the help key, the current culture name and a major.minor version string
				// built from ProjectVersion, for example "5.2".
				Control.OnlineHelpExtension.ShowOnlineHelp("velrenia.mac.help", System.Globalization.CultureInfo.CurrentCulture.Name,
					$"{UniversalSettings.ProjectVersion.Major}.{UniversalSettings.ProjectVersion.Minor}");
			}
			catch (Exception ex) {
				_log.Error("Error while open the browser.", ex);
			}
		}

		partial void JobsClicked(Foundation.NSObject sender)
		{
			// Processes jobs on a background task so the popover stays responsive.
			Task.Run(() => JobManager.ProcessJob());
		}

		partial void LoginClicked(Foundation.NSObject sender)
		{
			Login();
		}

		partial void LogoutClicked(Foundation.NSObject sender)
		{
			// Clears stored credentials first, so the remember-me login in ViewWillAppear or on
			// reconnect does not sign the user back in. It then ends the session if one exists and
			// closes the popover.
			UniversalSettings.ResetUserAuthInfoSettings();
			SessionManager.UserSession?.Logout();

			Close();
		}

		partial void OpenLogClicked(Foundation.NSObject sender)
		{
			NSWorkspace.SharedWorkspace.OpenFile(UniversalSettings.LogFilePath);
		}

		partial void QuitClicked(Foundation.NSObject sender)
		{
			// Ends the process immediately.
			System.Diagnostics.Process.GetCurrentProcess().Kill();
		}

		async partial void RefreshClicked(NSObject sender)
		{
			await RefreshBalances();
		}

		partial void SettingsClicked(Foundation.NSObject sender)
		{
			Task.Run(() => _notificationProvider.ShowSettings());
		}

		#endregion
	}
}
