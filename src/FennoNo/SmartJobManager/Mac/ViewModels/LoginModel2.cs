/*
 * Holds the state of a login screen as observable keys: loading and panel flags, whether to show
 * the username, login failure, and the entered username, password and card. IsLoading and
 * ShowCardPanel also notify the dependent key "HideLoginButton", so anything bound to it is
 * re-read when either changes. The Show* login-method flags are computed from UniversalSettings on
 * every read and raise no change notifications. RememberMe turns the selected LoginTime into a
 * duration through RememberTimersDictionary, or returns zero when the remember-me option is off.
 */
using System;
using Foundation;
using System.Collections.Generic;
using FennoNo.SmartJobManager.Library.Settings;
using UniversalSettings = FennoNo.SmartJobManager.Library.Settings.UniversalSettings;
using FennoNo.SmartJobManager.Library;

namespace FennoNo.SmartJobManager.Mac.ViewModels
{
    [Register("LoginModel2")]
    public class LoginModel2 : NSObject, IViewModel
    {
        #region Properties - bindings

        private bool _isLoading { get; set; }
        [Export("IsLoading")]
        public bool IsLoading {
            get => _isLoading;
            set {
                WillChangeValue ("IsLoading");
                // Both keys are announced before the write and completed after it, so observers of
                // "HideLoginButton" re-evaluate with the new value.
                WillChangeValue ("HideLoginButton");
                _isLoading = value;
                DidChangeValue ("IsLoading");
                DidChangeValue ("HideLoginButton");
            } }

        private bool _showCardPanel { get; set; } = false;
        [Export("ShowCardPanel")]
        public bool ShowCardPanel {
            get => _showCardPanel;
            set {
                WillChangeValue ("ShowCardPanel");
                // Same pairing as IsLoading: changing the card panel also changes
                // "HideLoginButton".
                WillChangeValue ("HideLoginButton");
                _showCardPanel = value;
                DidChangeValue ("ShowCardPanel");
                DidChangeValue ("HideLoginButton");
            } }

        private bool _showUsername { get; set; } = false;
        [Export ("ShowUsername")]
        public bool ShowUsername { 
            get => _showUsername;
            set {
                WillChangeValue ("ShowUsername");
                _showUsername = value;
                DidChangeValue ("ShowUsername");
            } }

        private bool _showLoginFailed { get; set; }
        [Export("ShowLoginFailed")]
        public bool ShowLoginFailed {
            get => _showLoginFailed;
            set {
                WillChangeValue ("ShowLoginFailed");
                _showLoginFailed = value;
                DidChangeValue("ShowLoginFailed");
            } }

        private string _username { get; set; }
        [Export("Username")]
        public string Username {
            get => _username;
            set {
                WillChangeValue("Username");
                _username = value;
                DidChangeValue("Username");
            } }

        private string _password { get; set; }
        [Export("Password")]
        public string Password {
            get => _password;
            set {
                WillChangeValue ("Password");
                _password = value;
                DidChangeValue ("Password");
            } }

        /// <summary>
        /// The card starts as null, meaning no card has been read.
        /// </summary>
        private string _card { get; set; } = null;
        [Export("Card")]
        public string Card {
            get => _card;
            set {
                WillChangeValue ("Card");
                _card = value;
                DidChangeValue ("Card");
            } }

        /// <summary>
        /// Maps a LoginTime value to a remember-me duration. RememberMe requires the current
        /// LoginTime to be a key here.
        /// </summary>
        public readonly Dictionary<int, TimeSpan> RememberTimersDictionary;
        public TimeSpan RememberMe
        {
            get
            {
                // With the option off, the result is zero whatever LoginTime holds.
                if (!UniversalSettings.RememberMeOption)
                {
                    return TimeSpan.FromMinutes(0);
                }

                else
                {
                    // For example, a LoginTime of 2 returns the duration stored under key 2. A
                    // missing key throws KeyNotFoundException.
                    return RememberTimersDictionary[this.LoginTime];
                }
                
            }
        }

        private int _loginTime { get; set; }
        [Export("LoginTime")]
        public int LoginTime
        {
            get => _loginTime;
            set
            {
                WillChangeValue("LoginTime");
                _loginTime = value;
                DidChangeValue("LoginTime");
            }
        }

        [Export("ShowUserList")]
        public bool ShowUserList
        {
            // Read fresh from settings on each get. There is no change notification, so bound
            // controls pick up a new setting only when they re-read it.
            get => UniversalSettings.AuthenticationType == UniversalSettings.AuthenticationModes.UserList;
        }

        [Export("ShowLoginByPassword")]
        public bool ShowLoginByPassword
        {
            get => UniversalSettings.HasAuthenticationByUserAndPassword;
        }

        [Export("ShowLoginByPin")]
        public bool ShowLoginByPin
        {
            get => UniversalSettings.HasAuthenticationByPin;
        }

        [Export("ShowLoginByCard")]
        public bool ShowLoginByCard
        {
            get => UniversalSettings.HasAuthenticationByCard;
        }

        #endregion

        public void OnViewClose()
        {

        }
    }
}
