/*
 * Runs a login popover that signs the user in by card, PIN, username and password, or by picking a
 * user from a list, as the settings allow. Only one controller exists at a time: it is created
 * lazily through Instance and torn down by Close. When the popover appears, it logs in at once
 * with stored credentials if there are any; otherwise it fills the user list. The Login button and
 * card input call LoginAsync, which builds an AuthInfo and hands it to TryLoginAsync.
 * TryLoginAsync resolves the User, may save credentials, creates the session and closes. On
 * failure a label is shown and then faded out.
 */
using AppKit;
using Foundation;
using FennoNo.SmartJobManager.Library;
using FennoNo.SmartJobManager.Library.ApiCaller;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Library.Notification;
using FennoNo.SmartJobManager.Library.Search;
using FennoNo.SmartJobManager.Library.Session;
using FennoNo.SmartJobManager.Mac.Control;
using FennoNo.SmartJobManager.Mac.UiControls;
using FennoNo.SmartJobManager.Mac.ViewModels;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace FennoNo.SmartJobManager.Mac {
	[Register ("LoginViewController")]
	public partial class LoginViewController : NSPopoverViewController<LoginModel> {

		/// <summary>
		/// Backing field for Instance; Close sets it to null, so the next read of Instance builds a
		/// fresh controller.
		/// </summary>
		static LoginViewController _instance;
		public static LoginViewController Instance {
			get {
				// IsClosed is reset only when a new controller is built, not when an existing one
				// is returned.
				if (_instance == null) {
					_instance = new LoginViewController ();
					IsClosed = false;
				}

				return _instance;
			}
			private set {
				_instance = value;
			}
		}
		/// <summary>
		/// Close sets this to true, and creation and ViewWillAppear set it back to false;
		/// CardTextChanged checks it so card input does not start a login after close.
		/// </summary>
		public static bool IsClosed { get; private set; }

		/// <summary>
		/// Built only by RefreshUserList, which does nothing outside UserList mode; TryLoginAsync
		/// and UsersSearchChanged read it.
		/// </summary>
		UserListDataSource Datasource { get; set; }

		public LoginViewController (IntPtr handle) : base (handle) {
			Initialize ();
		}
		[Export ("initWithCoder:")]
		public LoginViewController (NSCoder coder) : base (coder) {
			Initialize ();
		}
		public LoginViewController () : base ("LoginView", null) {
			Initialize ();
			Model = new LoginModel ();
		}

		/// <summary>
		/// The events are static, so every constructor path subscribes here and Close must
		/// unsubscribe, or the handlers would keep firing on a disposed controller.
		/// </summary>
		void Initialize () {
			JobManager.JobsListChanged += JobManager_JobsListChanged;
			SessionManager.ConnectionStateChanged += SessionManager_ConnectionStateChanged;
		}

		public override void ViewDidLoad () {
			base.ViewDidLoad ();

			// A key equivalent of carriage return makes the Return key press LoginButton.
			LoginButton.KeyEquivalent = "\r";
			RememberMeStack.Hidden = !UniversalSettings.RememberMeOption;
			// The first flag that is true, in the order password, PIN, card, picks the starting
			// panel; a null sender is passed because the handlers never read it.
			if (Model.ShowLoginByPassword) {
				LoginByPasswordClick (null);
			}
			else if (Model.ShowLoginByPin) {
				LoginByPinClick (null);
			}
			else if (Model.ShowLoginByCard) {
				LoginByCardClick (null);
			}
		}

		public async override void ViewWillAppear () {
			base.ViewWillAppear ();
			IsClosed = false;

			// Stored credentials plus the RememberMe option let the popover sign in with no user
			// input.
			if (UniversalSettings.RememberMeOption && UniversalSettings.HasUserAuthenticationInfo) {
				await LoginAsync ();
			} else {
				RefreshUserList ();
			}
		}

		public override void AwakeFromNib () {
			base.AwakeFromNib ();

			// Only fills the list when no credentials are stored; RefreshUserList itself also
			// returns unless the mode is UserList.
			if (!UniversalSettings.HasUserAuthenticationInfo) {
				RefreshUserList ();
			}
		}

		/// <summary>
		/// Each step is posted to the main thread in order: loading on, then a new data source and
		/// delegate for UserTable, then loading off. The table and model are only touched there.
		/// </summary>
		void RefreshUserList () {
			if (UniversalSettings.AuthenticationType != UniversalSettings.AuthenticationModes.UserList) {
				return;
			}

			Task.Run (() => {
				InvokeOnMainThread (() => {
					Model.IsLoading = true;
				});
				InvokeOnMainThread (() => {
					Datasource = new UserListDataSource ();
					UserTable.DataSource = Datasource;
					UserTable.Delegate = new UserListTableDelegate (Datasource);
				});
				InvokeOnMainThread (() => {
					Model.IsLoading = false;
				});
			});
		}

		public new LoginView View {
			get {
				return (LoginView)base.View;
			}
		}

		/// <summary>
		/// Credentials are chosen by priority: stored info, then the card panel, then a PIN when
		/// PIN login is enabled and the username is empty (the password field holds the PIN), then
		/// username and password. If no branch matches, LoginInfo stays as UserValidate built it.
		/// </summary>
		async Task LoginAsync () {
			UserValidate validate = new UserValidate ();
			if (UniversalSettings.HasUserAuthenticationInfo) {
				validate.LoginInfo = UniversalSettings.UserAuthenticationInfo;
				Model.LoginTime = 8;
			} else if (Model.ShowCardPanel) {
				validate.LoginInfo = new AuthInfo {
					Card = Model.Card,
				};
			} else if (UniversalSettings.HasAuthenticationByPin && string.IsNullOrEmpty (Model.Username)) {
				validate.LoginInfo = new AuthInfo {
					Pin = Model.Password,
				};
			} else if (UniversalSettings.HasAuthenticationByUserAndPassword) {
				validate.LoginInfo = new AuthInfo ();
				validate.LoginInfo.User = Model.Username;
				validate.LoginInfo.Pwd = Model.Password;
			}

			// Any exception from TryLoginAsync shows the failure label for 3 seconds and then
			// fades it to alpha 0 over 2 seconds. The completion handler hides the label and puts
			// alpha back to 1, so the next failure is visible again.
			try {
				await TryLoginAsync (validate);
			} catch {
				Model.ShowLoginFailed = true;
				await Task.Delay (3000);
				NSAnimationContext.BeginGrouping ();
				NSAnimationContext.CurrentContext.CompletionHandler += () =>
				{
					Model.ShowLoginFailed = false;
					((NSTextField)LoginFailedLabel.Animator).AlphaValue = 1;
				};
				NSAnimationContext.CurrentContext.Duration = 2;
				((NSTextField)LoginFailedLabel.Animator).AlphaValue = 0;
				NSAnimationContext.EndGrouping ();
				// This runs right after EndGrouping, so loading ends while the fade is still
				// running.
				Model.IsLoading = false;
			}
		}

		/// <summary>
		/// In UserList mode no password is checked: the username comes from stored info or from the
		/// selected row, and GetUser resolves it. In other modes ValidateUser checks LoginInfo. A
		/// null user or any error is rethrown as ApplicationException, which LoginAsync turns into
		/// the failure label.
		/// </summary>
		async Task TryLoginAsync (UserValidate validate) {
			Model.IsLoading = true;
			User user;
			if (UniversalSettings.AuthenticationType == UniversalSettings.AuthenticationModes.UserList) {
				string username = string.Empty;
				if (UniversalSettings.RememberMeOption && UniversalSettings.HasUserAuthenticationInfo) {
					username = validate.LoginInfo.User;
				} else {
					validate.LoginInfo = new AuthInfo ();
					// SelectedRow is -1 when no row is selected; an empty username then throws,
					// and LoginAsync shows the failure label.
					if (UserTable.SelectedRow > -1) {
						username = Datasource.Data [(int)UserTable.SelectedRow].Username;
					}
					if (string.IsNullOrEmpty (username)) {
						Model.IsLoading = false;
						throw new System.ApplicationException ();
					}
				}
				user = await ApiCallerAccessor.Caller.GetUser (username, true);
				validate.LoginInfo.User = user.Username;
			} else {
				try {
					user = await ApiCallerAccessor.Caller.ValidateUser (validate.LoginInfo);
					if (user == null) {
						// A rejected stored credential is cleared so the next appearance does not
						// retry it on its own.
						if (UniversalSettings.RememberMeOption && UniversalSettings.HasUserAuthenticationInfo) {
							UniversalSettings.ResetUserAuthInfoSettings ();
						}
						throw new SmartJobManagerException ("Login Failed");
					}
				} catch (Exception e) {
					Model.IsLoading = false;
					// Stored credentials are cleared only on a 400 or 401 response; other errors
					// leave them in place.
					if (e is SmartJobManagerApiException { StatusCode: HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized } && UniversalSettings.RememberMeOption && UniversalSettings.HasUserAuthenticationInfo) {
						UniversalSettings.ResetUserAuthInfoSettings ();
					}
					throw new System.ApplicationException (e.Message, e);
				}
			}

			// Credentials are saved only when RememberMe is enabled, none are stored yet, and the
			// chosen RememberMe span is zero. The file is written on a pool thread.
			if (UniversalSettings.RememberMeOption && !UniversalSettings.HasUserAuthenticationInfo && TimeSpan.Compare(Model.RememberMe, new TimeSpan()) == 0) {
				await Task.Run (() => {
					StoreUserMacRegisterSettings (validate.LoginInfo);
				});
			}

			// The session gets the chosen RememberMe span as its timeout.
			SessionManager.CreateUserSession (user, timeout: Model.RememberMe);
			// A session with a zero timeout and no jobs is logged out at once, unless this login
			// used stored credentials with RememberMe enabled. Example: with RememberMe off, a
			// zero timeout and JobCount 0, the user is logged out before the popover closes.
			if (SessionManager.UserSession != null
				&& TimeSpan.Compare(SessionManager.UserSession.SessionTimeout, TimeSpan.Zero) == 0
				&& JobManager.JobCount == 0
			) {
				if (!UniversalSettings.RememberMeOption || !UniversalSettings.HasUserAuthenticationInfo) {
					SessionManager.UserSession.Logout ();
				}
			}
			Close ();
		}

		/// <summary>
		/// Writes the credentials as JSON to a file in the user's home folder and replaces any
		/// earlier content. Pwd and Pin go through EncryptAes with UniversalSettings.Entropy, and a
		/// null value stays null because of ?. Card and User are stored as given.
		/// </summary>
		void StoreUserMacRegisterSettings (AuthInfo authInfo) {
			string path = Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.UserProfile), "com.fennono.smart-job-manager.usersettings.plist");
			AuthInfo usersettings = new AuthInfo {
				Card = authInfo.Card,
				User = authInfo.User,
				Pwd = authInfo.Pwd?.EncryptAes (UniversalSettings.Entropy),
				Pin = authInfo.Pin?.EncryptAes (UniversalSettings.Entropy)
			};
			File.WriteAllText (path, JsonConvert.SerializeObject (usersettings));
		}

		/// <summary>
		/// Closes on any change to the job list, but only while RememberMeNeverOption is hidden;
		/// both steps are posted to the main thread in order.
		/// </summary>
		void JobManager_JobsListChanged (object sender, EventArgs e) {
			if (RememberMeNeverOption.Hidden) {
				InvokeOnMainThread (() => {
					Model.IsLoading = false;
				});
				InvokeOnMainThread (() => {
					Close ();
				});
			}
		}

		/// <summary>
		/// A false state closes the controller and then removes the popover from the menu bar icon.
		/// </summary>
		void SessionManager_ConnectionStateChanged (object sender, bool e) {
			if (!e) {
				Close ();
				InvokeOnMainThread (() => {
					MenuBarIcon.CurrentMenuBarIcon.RemovePopover ();
				});
			}
		}

		/// <summary>
		/// IsClosed is set first so pending card input does not log in. Then the static handlers
		/// are removed, Instance is cleared so the next read builds a new controller, and Dispose
		/// comes last.
		/// </summary>
		protected override void Close () {
			IsClosed = true;
			InvokeOnMainThread (() => {
				MenuBarIcon.CurrentMenuBarIcon.RemovePopover ();
			});
			JobManager.JobsListChanged -= JobManager_JobsListChanged;
			SessionManager.ConnectionStateChanged -= SessionManager_ConnectionStateChanged;
			Instance = null;
			Dispose ();
		}

		#region IBActions
		/// <summary>
		/// Fires when the card field sends its action; any non-empty card value logs in without the
		/// Login button.
		/// </summary>
		async partial void CardTextChanged (NSTextField sender) {
			if (!IsClosed && !string.IsNullOrEmpty(Model.Card)) {
				await LoginAsync ();
			}
		}

		/// <summary>
		/// All three mode handlers disable their own button, enable the other two, clear every
		/// field and move focus; only ShowUsername and ShowCardPanel differ between them.
		/// </summary>
		partial void LoginByCardClick (NSButton sender) {
			LoginByPasswordButton.Enabled = true;
			LoginByPinButton.Enabled = true;
			LoginByCardButton.Enabled = false;
			Model.ShowUsername = false;
			Model.ShowCardPanel = true;
			Model.Username = string.Empty;
			Model.Password = string.Empty;
			Model.Card = string.Empty;
			CardTextBox.BecomeFirstResponder ();
		}

		partial void LoginByPasswordClick (NSButton sender) {
			LoginByPasswordButton.Enabled = false;
			LoginByPinButton.Enabled = true;
			LoginByCardButton.Enabled = true;
			Model.ShowUsername = true;
			Model.ShowCardPanel = false;
			Model.Username = string.Empty;
			Model.Password = string.Empty;
			Model.Card = string.Empty;
			UserNameTextBox.BecomeFirstResponder ();
		}

		/// <summary>
		/// With both panels off and Username cleared, LoginAsync reads the password field as a PIN.
		/// </summary>
		partial void LoginByPinClick (NSButton sender) {
			LoginByPasswordButton.Enabled = true;
			LoginByPinButton.Enabled = false;
			LoginByCardButton.Enabled = true;
			Model.ShowUsername = false;
			Model.ShowCardPanel = false;
			Model.Username = string.Empty;
			Model.Password = string.Empty;
			Model.Card = string.Empty;
			PasswordTextBox.BecomeFirstResponder ();
		}

		async partial void LoginClick (NSButton sender) {
			await LoginAsync ();
		}

		/// <summary>
		/// Filters the user list by substring on code or name; Datasource exists only after
		/// RefreshUserList has run in UserList mode.
		/// </summary>
		partial void UsersSearchChanged (NSSearchField sender) {
			Datasource.DoSearch (sender.StringValue, SearchMode.Contains, SearchProperty.CodeOrName);
		}
		#endregion
	}
}
