/*
 * Holds the login form's state for Cocoa bindings. Private auto-properties store the values, and
 * the exported setters wrap each write in change notifications. HideLoginButton is derived from
 * IsLoading and ShowCardPanel, so both of those setters also announce it. The remaining Show* keys
 * and RememberMe read UniversalSettings each time they are accessed, and no change notifications
 * are sent for them.
 */
using System;
using System.Collections.Generic;
using Foundation;
using FennoNo.SmartJobManager.Library;

namespace FennoNo.SmartJobManager.Mac.ViewModels
{
	[Register("LoginModel")]
	public class LoginModel : NSObject, IViewModel
	{
		/// <summary>
		/// Private auto-properties act as the backing stores for the exported properties below.
		/// </summary>
		bool _isLoading {
			get;
			set;
		}

		[Export ("IsLoading")]
		public bool IsLoading {
			get {
				return _isLoading;
			}
			set {
				WillChangeValue ("IsLoading");
				WillChangeValue ("HideLoginButton");
				_isLoading = value;
				DidChangeValue ("IsLoading");
				DidChangeValue ("HideLoginButton");
			}
		}

		bool _showCardPanel {
			get;
			set;
		}

		[Export ("ShowCardPanel")]
		public bool ShowCardPanel {
			get {
				return _showCardPanel;
			}
			set {
				WillChangeValue ("ShowCardPanel");
				WillChangeValue ("HideLoginButton");
				_showCardPanel = value;
				DidChangeValue ("ShowCardPanel");
				DidChangeValue ("HideLoginButton");
			}
		}

		bool _showUsername {
			get;
			set;
		}

		[Export ("ShowUsername")]
		public bool ShowUsername {
			get {
				return _showUsername;
			}
			set {
				WillChangeValue ("ShowUsername");
				_showUsername = value;
				DidChangeValue ("ShowUsername");
			}
		}

		bool _showLoginFailed {
			get;
			set;
		}

		[Export ("ShowLoginFailed")]
		public bool ShowLoginFailed {
			get {
				return _showLoginFailed;
			}
			set {
				WillChangeValue ("ShowLoginFailed");
				_showLoginFailed = value;
				DidChangeValue ("ShowLoginFailed");
			}
		}

		string _username {
			get;
			set;
		}

		[Export ("Username")]
		public string Username {
			get {
				return _username;
			}
			set {
				WillChangeValue ("Username");
				_username = value;
				DidChangeValue ("Username");
			}
		}

		string _password {
			get;
			set;
		}

		[Export ("Password")]
		public string Password {
			get {
				return _password;
			}
			set {
				WillChangeValue ("Password");
				_password = value;
				DidChangeValue ("Password");
			}
		}

		string _card {
			get;
			set;
		}

		[Export ("Card")]
		public string Card {
			get {
				return _card;
			}
			set {
				WillChangeValue ("Card");
				_card = value;
				DidChangeValue ("Card");
			}
		}

		string _pin {
			get;
			set;
		}

		[Export ("Pin")]
		public string Pin {
			get {
				return _pin;
			}
			set {
				WillChangeValue ("Pin");
				_pin = value;
				DidChangeValue ("Pin");
			}
		}

		/// <summary>
		/// Maps the LoginTime index to a remember duration: 0 is zero, then 5, 10, 15 and 30
		/// minutes, then 1, 2, 4 and 8 hours. For example, index 5 gives one hour.
		/// </summary>
		public readonly Dictionary<int, TimeSpan> RememberTimersDictionary = new Dictionary<int, TimeSpan> {
			{ 0, TimeSpan.Zero }, { 1, TimeSpan.FromMinutes (5) }, { 2, TimeSpan.FromMinutes (10) },
			{ 3, TimeSpan.FromMinutes (15) }, { 4, TimeSpan.FromMinutes (30) }, { 5, TimeSpan.FromHours (1) },
			{ 6, TimeSpan.FromHours (2) }, { 7, TimeSpan.FromHours (4) }, { 8, TimeSpan.FromHours (8) }
		};
		/// <summary>
		/// Returns zero when the remember-me option is off. Otherwise it looks up LoginTime, which
		/// must be 0 to 8, or the dictionary lookup throws KeyNotFoundException.
		/// </summary>
		public TimeSpan RememberMe {
			get {
				if (!UniversalSettings.RememberMeOption) {
					return TimeSpan.FromMinutes (0);
				}
				return RememberTimersDictionary [LoginTime];
			}
		}

		int _loginTime {
			get;
			set;
		}

		[Export ("LoginTime")]
		public int LoginTime {
			get {
				return _loginTime;
			}

			set {
				WillChangeValue ("LoginTime");
				_loginTime = value;
				DidChangeValue ("LoginTime");
			}
		}

		/// <summary>
		/// True while loading or while the card panel is shown; the setters of both source
		/// properties announce this key.
		/// </summary>
		[Export ("HideLoginButton")]
		public bool HideLoginButton {
			get {
				return IsLoading || ShowCardPanel;
			}
		}

		/// <summary>
		/// True only when the configured authentication mode is the user list.
		/// </summary>
		[Export ("ShowUserList")]
		public bool ShowUserList {
			get {
				return UniversalSettings.AuthenticationType == UniversalSettings.AuthenticationModes.UserList;
			}
		}

		[Export ("ShowLoginByPassword")]
		public bool ShowLoginByPassword {
			get {
				return UniversalSettings.HasAuthenticationByUserAndPassword;
			}
		}

		[Export ("ShowLoginByPin")]
		public bool ShowLoginByPin {
			get {
				return UniversalSettings.HasAuthenticationByPin;
			}
		}

		[Export ("ShowLoginByCard")]
		public bool ShowLoginByCard {
			get {
				return UniversalSettings.HasAuthenticationByCard;
			}
		}

		/// <summary>
		/// No events are subscribed, so there is nothing to release when the view closes.
		/// </summary>
		public void OnViewClose ()
		{
		}
	}
}
