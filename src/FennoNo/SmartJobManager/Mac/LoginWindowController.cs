/*
 * Runs the login window through a lazily created shared controller that loads the window, sizes it
 * by authentication mode and shows only the enabled sign-in tabs. LoginAsync picks the credentials
 * in this order: stored authentication info, then a passed user name, then the fields of the
 * selected tab. It hands them to TryLoginAsync, which either looks the user up by name in
 * user-list mode or validates the credentials through the API. On success it may store the
 * credentials with password and PIN encrypted, creates the user session and closes the window. Any
 * failure ends in an alert that clears the loading flag. SessionManager's idle-checker timer
 * closes the window when it fires, unless the mode is machine session.
 */
using Foundation;
using System;
using System.Timers;
using AppKit;
using System.Threading.Tasks;
using FennoNo.SmartJobManager.Library.Settings;
using UniversalSettings = FennoNo.SmartJobManager.Library.Settings.UniversalSettings;
using System.IO;
using System.Net;
using FennoNo.SmartJobManager.Library.ApiModels;
using Newtonsoft.Json;
using FennoNo.SmartJobManager.Library.ApiCaller;
using FennoNo.SmartJobManager.Library.Session;
using FennoNo.SmartJobManager.Library;
using CoreGraphics;
using FennoNo.SmartJobManager.Mac.ViewModels;

namespace FennoNo.SmartJobManager.Mac
{
    public partial class LoginWindowController : NSWindowController
    {
        // exported win props
        private LoginModel _loginModel;
        /// <summary>
        /// Backs the KVO-exported RememberMeHidden property. AwakeFromNib fills it from the
        /// RememberMeOption setting.
        /// </summary>
        private bool _rememberMeHidden;
        private NSImage _brandLogo;

        /// <summary>
        /// Holds the one shared controller. It is filled on the first read of Instance.
        /// </summary>
        private static LoginWindowController _instance;
        /// <summary>
        /// Set to true after a successful login or when the idle timer closes the window.
        /// AwakeFromNib sets it back to false, and ShowWindow runs AwakeFromNib on every showing.
        /// </summary>
        private bool _isWindowClosed;

        /// <summary>
        /// The WillChangeValue/DidChangeValue pair around the assignment lets Cocoa bindings that
        /// observe "Model" switch to the new object. Assigning the field alone would leave bound
        /// controls on the old model.
        /// </summary>
        [Export("Model")]
        public LoginModel Model 
        { 
            get 
            { 
                return _loginModel; 
            } 
            set
            {
                WillChangeValue("Model");
                _loginModel = value;
                DidChangeValue("Model");
            }
        }

        /// <summary>
        /// True when the RememberMeOption setting is off. Bound controls use it to hide the
        /// remember-me choice.
        /// </summary>
        [Export("RememberMeHidden")]
        public bool RememberMeHidden
        {
            get
            {
                return _rememberMeHidden;
            }
            set
            {
                WillChangeValue("RememberMeHidden");
                _rememberMeHidden = value;
                DidChangeValue("RememberMeHidden");
            }
        }

        /// <summary>
        /// Built on first read. It copies the named image, because ImageNamed returns a shared
        /// cached instance, and resizing that instance to 40x40 would change it everywhere else it
        /// is used.
        /// </summary>
        [Export("BrandLogo")]
        public NSImage BrandLogo
        {
            get
            {
                if (_brandLogo == null)
                {
                    _brandLogo = NSImage.ImageNamed(Constants.Branding).Copy() as NSImage;
                    _brandLogo.Size = new CGSize(40, 40);
                }
                return _brandLogo;
            }
        }
        
        /// <summary>
        /// The translated text is a format string, and Constants.Branding fills its {0}
        /// placeholder.
        /// </summary>
        [Export("LoginWindowTitle")]
        public string LoginWindowTitle
        {
            get
            {

                return string.Format(SessionManager.LanguageController.GetTranslation("LoginWindowTitle"), Constants.Branding);
            }
        }        

        /// <summary>
        /// The parameterless constructor used here loads the "LoginWindow" nib and gives the
        /// controller a fresh Model.
        /// </summary>
        public static LoginWindowController Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new LoginWindowController();
                }
                return _instance;
            }
            private set
            {
                _instance = value;
            }
        }

        public bool IsWindowClosed 
        {
            get
            {
                return _isWindowClosed;
            }
        }

        private UniversalSettings.AuthenticationModes previous = UniversalSettings.AuthenticationModes.Null;

        #region Constructors

        // Called when created from unmanaged code
        public LoginWindowController(IntPtr handle) : base(handle)
        {
        }
		// Called when created directly from a XIB file
		[Export("initWithCoder:")]
		public LoginWindowController (NSCoder coder) : base (coder)
		{
		}

		// Call to load from the XIB/NIB file
		public LoginWindowController () : base ("LoginWindow")
		{
            // AwakeFromNib, which ShowWindow also calls, replaces this model again. Each showing
            // therefore starts with an empty model.
            Model = new LoginModel();
		}

        #endregion

        /// <summary>
        /// ShowWindow runs this again on every showing to reset the closed flag, the model and
        /// remember-me visibility. Removing the Elapsed handler before adding it keeps exactly one
        /// subscription despite the repeated calls.
        /// </summary>
        public override void AwakeFromNib()
        {
            base.AwakeFromNib();

            _isWindowClosed = false;
            Model = new LoginModel();

            RememberMeHidden = !UniversalSettings.RememberMeOption;

            SessionManager.idleCheckerTimer.Elapsed -= IdleCheckerTimer_Elapsed;
            SessionManager.idleCheckerTimer.Elapsed += IdleCheckerTimer_Elapsed;
        }

        /// <summary>
        /// Unsubscribes itself, so it acts at most once per showing. Elapsed may be raised on a
        /// thread-pool thread, so Close is sent to the main thread, where AppKit windows must be
        /// closed.
        /// </summary>
        void IdleCheckerTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            SessionManager.idleCheckerTimer.Elapsed -= IdleCheckerTimer_Elapsed;

            if (UniversalSettings.AuthenticationType != UniversalSettings.AuthenticationModes.MachineSession)
            {
                _isWindowClosed = true;
                InvokeOnMainThread(() =>
                {
                    Close();
                });
            }
        }


        //strongly typed window accessor
        public new LoginWindow Window
        {
            get
            {
                return (LoginWindow)base.Window;
            }
        }

        /// <summary>
        /// Activates the app twice, before and after ordering the window front, so the window comes
        /// up over other apps. Authentication mode filters the tabs and sets the height to 220;
        /// every other mode gets 350. X, Y and width stay unchanged before centering.
        /// </summary>
        public override void ShowWindow(NSObject sender)
        {
            NSApplication.SharedApplication.ActivateIgnoringOtherApps(true);
            NSRunningApplication.CurrentApplication.Activate(NSApplicationActivationOptions.ActivateIgnoringOtherApps);
            AwakeFromNib();
            CGRect frame = Window.Frame;
            if (UniversalSettings.AuthenticationType == UniversalSettings.AuthenticationModes.Authentication)
            { 
                UpdateLoginUI();
                Window.SetFrame(new CGRect(frame.X, frame.Y, frame.Width, 220), true);
            }
            else
            {
                Window.SetFrame(new CGRect(frame.X, frame.Y, frame.Width, 350), true);
            }
            Window.Center();
            Window.MakeKeyAndOrderFront(sender);
            NSApplication.SharedApplication.ActivateIgnoringOtherApps(true);

            TabView.DidSelect -= TabView_DidSelect;
            TabView.DidSelect += TabView_DidSelect;
        }

        /// <summary>
        /// Any tab change empties PIN, password and user name. Values typed under one method do not
        /// stay behind when another tab is used.
        /// </summary>
        void TabView_DidSelect(object sender, NSTabViewItemEventArgs e)
        {
            Model.Pin = String.Empty;
            Model.Password = String.Empty;
            Model.Username = String.Empty;
        }

        /// <summary>
        /// Tab indexes are fixed: 0 is user name and password, 1 is PIN, 2 is card. The visibility
        /// changes are made on the main thread because they touch AppKit views.
        /// </summary>
        private void UpdateLoginUI()
        {
            NSRunningApplication.CurrentApplication.InvokeOnMainThread(() =>
            {
                Window.SetTabAuthMethodVisible(2, UniversalSettings.HasAuthenticationByCard);
                Window.SetTabAuthMethodVisible(1, UniversalSettings.HasAuthenticationByPin);
                Window.SetTabAuthMethodVisible(0, UniversalSettings.HasAuthenticationByUserAndPassword);
            });
        }

        /// <summary>
        /// Stored authentication info takes precedence over a passed user name, and both take
        /// precedence over the form. Any exception from TryLoginAsync, including the deliberate
        /// ApplicationException for an empty user name, shows a modal critical alert and turns
        /// loading off. The window stays open.
        /// </summary>
        public async Task LoginAsync(string userName = "")
        {
            UserValidate user = new UserValidate();
            if (UniversalSettings.HasUserAuthenticationInfo)
            {
                user.LoginInfo = UniversalSettings.UserAuthenticationInfo;
                Model.LoginTime = 8;
            }
            else if (!String.IsNullOrEmpty(userName))
            {
                user.LoginInfo = new AuthInfo() { User = userName };
            }
            else
            {
                // The identifiers "password", "pin" and "card" come from the tab items in the nib.
                // They decide which model fields go into AuthInfo.
                switch (TabView.Selected.Identifier.ToString())
                {
                    case "password" :
                        user.LoginInfo = new AuthInfo();
                        user.LoginInfo.User = Model.Username;
                        user.LoginInfo.Pwd = Model.Password;
                        break;
                    case "pin":
                        user.LoginInfo = new AuthInfo() { Pin = Model.Pin };
                        break;
                    case "card":
                        user.LoginInfo = new AuthInfo() { Card = Model.Card };
                        break;
                }
            }
            try
            {
                await TryLoginAsync (user);
                _isWindowClosed = true;
            }
            catch
            {
                new NSAlert()
                { 
                    AlertStyle = NSAlertStyle.Critical,
                    InformativeText = "Error while trying to login",
                    MessageText = "Invalid credentials"
                }.RunModal();
                this.Model.IsLoading = false;
            }
        }

        /// <summary>
        /// Sets the loading flag first. The success path ends by creating the session and closing
        /// the window, so a caller only sees an exception on failure.
        /// </summary>
        private async Task TryLoginAsync(UserValidate validate)
        {
            Model.IsLoading = true;

            User user;
            // User-list mode does no credential check. The user is fetched by name, and the name
            // in LoginInfo is replaced with the server's Username, so any later storing uses the
            // server's spelling.
            if (UniversalSettings.AuthenticationType == UniversalSettings.AuthenticationModes.UserList)
            {
                string userName = String.Empty;
                if (UniversalSettings.RememberMeOption && UniversalSettings.HasUserAuthenticationInfo)
                {
                    userName = validate.LoginInfo.User;
                }
                else
                {
                    userName = validate.LoginInfo.User;
                    if (String.IsNullOrEmpty(userName))
                    {
                        Model.IsLoading = false;
                        throw new ApplicationException();
                    }
                }

                user = await ApiCallerAccessor.Caller.GetUser(userName, true);

                validate.LoginInfo.User = user.Username;
            }
            else
            {
                // In every other mode, a null user and any API error both become an
                // ApplicationException. Remembered credentials are erased when the result is null
                // or the API answers 400 or 401, so a rejected stored login is not tried again.
                try
                {
                    user = await ApiCallerAccessor.Caller.ValidateUser(validate.LoginInfo);
                    if (user == null)
                    {
                        if (UniversalSettings.RememberMeOption && UniversalSettings.HasUserAuthenticationInfo)
                        {
                            UniversalSettings.ResetUserAuthInfoSettings();
                        }

                        throw new SmartJobManagerException("Login Failed");
                    }
                }
                catch (Exception e)
                {
                    Model.IsLoading = false;
                    if (e is SmartJobManagerApiException { StatusCode: HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized } && UniversalSettings.RememberMeOption && UniversalSettings.HasUserAuthenticationInfo)
                    {
                        UniversalSettings.ResetUserAuthInfoSettings();
                    }

                    throw new ApplicationException(e.Message, e);
                }
            }

            // Store user info from loginWindow when is first time user logged and remember him is checked
            if (UniversalSettings.RememberMeOption 
                && !UniversalSettings.HasUserAuthenticationInfo
                     && TimeSpan.Compare(Model.RememberMe, new TimeSpan(0,0,0)) == 0)
            {
                // TimeSpan.Compare returns 0 only for equal spans. Storing therefore also needs
                // Model.RememberMe to be exactly zero, and any non-zero duration skips it. The
                // file is written on the thread pool, and the await finishes the write before the
                // session is created.
                await Task.Run(() => { StoreUserMacRegisterSettings(validate.LoginInfo); });
            }

            // The session takes the RememberMe duration. The closed flag is set before Close, so
            // IsWindowClosed is already true when the window goes away.
            SessionManager.CreateUserSession(user, Model.RememberMe);
            _isWindowClosed = true;
            Close();
        }

        /// <summary>
        /// Writes the credentials as JSON to a file in the user's home folder and replaces any
        /// earlier content. Card and user name are written as given. Password and PIN go through
        /// EncryptAes with the Entropy setting only when non-null, so a null stays null.
        /// </summary>
        private void StoreUserMacRegisterSettings(AuthInfo authInfo)
        {
            string plistLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "com.fennono.smart-job-manager.usersettings.plist");
            AuthInfo encryptedInfo = new AuthInfo()
            {
                Card = authInfo.Card,
                User = authInfo.User,
                Pwd = authInfo.Pwd == null ? null : authInfo.Pwd.EncryptAes(UniversalSettings.Entropy),
                Pin = authInfo.Pin == null ? null : authInfo.Pin.EncryptAes(UniversalSettings.Entropy)
            };
            File.WriteAllText(plistLocation, JsonConvert.SerializeObject(encryptedInfo));
        }
    }
}
