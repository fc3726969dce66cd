using Foundation;

namespace FennoNo.SmartJobManager.Mac
{
	partial class LoginViewController
	{
		[Outlet]
		AppKit.NSTextField CardTextBox { get; set; }

		[Outlet]
		AppKit.NSButton LoginButton { get; set; }

		[Outlet]
		AppKit.NSButton LoginByCardButton { get; set; }

		[Outlet]
		AppKit.NSButton LoginByPasswordButton { get; set; }

		[Outlet]
		AppKit.NSButton LoginByPinButton { get; set; }

		[Outlet]
		AppKit.NSTextField LoginFailedLabel { get; set; }

		[Outlet]
		AppKit.NSPopUpButton LoginTimeDropdown { get; set; }

		[Outlet]
		AppKit.NSStackView MainStack { get; set; }

		[Outlet]
		AppKit.NSSecureTextField PasswordTextBox { get; set; }

		[Outlet]
		AppKit.NSMenuItem RememberMeNeverOption { get; set; }

		[Outlet]
		AppKit.NSStackView RememberMeStack { get; set; }

		[Outlet]
		AppKit.NSTextField UserNameTextBox { get; set; }

		[Outlet]
		AppKit.NSSearchField UsersSearchField { get; set; }

		[Outlet]
		AppKit.NSTableView UserTable { get; set; }

		[Action ("CardTextChanged:")]
		partial void CardTextChanged (AppKit.NSTextField sender);

		[Action ("LoginByCardClick:")]
		partial void LoginByCardClick (AppKit.NSButton sender);

		[Action ("LoginByPasswordClick:")]
		partial void LoginByPasswordClick (AppKit.NSButton sender);

		[Action ("LoginByPinClick:")]
		partial void LoginByPinClick (AppKit.NSButton sender);

		[Action ("LoginClick:")]
		partial void LoginClick (AppKit.NSButton sender);

		[Action ("UsersSearchChanged:")]
		partial void UsersSearchChanged (AppKit.NSSearchField sender);

		void ReleaseDesignerOutlets ()
		{
			if (CardTextBox != null) {
				CardTextBox.Dispose ();
				CardTextBox = null;
			}

			if (LoginButton != null) {
				LoginButton.Dispose ();
				LoginButton = null;
			}

			if (LoginByCardButton != null) {
				LoginByCardButton.Dispose ();
				LoginByCardButton = null;
			}

			if (LoginByPasswordButton != null) {
				LoginByPasswordButton.Dispose ();
				LoginByPasswordButton = null;
			}

			if (LoginByPinButton != null) {
				LoginByPinButton.Dispose ();
				LoginByPinButton = null;
			}

			if (LoginFailedLabel != null) {
				LoginFailedLabel.Dispose ();
				LoginFailedLabel = null;
			}

			if (LoginTimeDropdown != null) {
				LoginTimeDropdown.Dispose ();
				LoginTimeDropdown = null;
			}

			if (MainStack != null) {
				MainStack.Dispose ();
				MainStack = null;
			}

			if (PasswordTextBox != null) {
				PasswordTextBox.Dispose ();
				PasswordTextBox = null;
			}

			if (RememberMeNeverOption != null) {
				RememberMeNeverOption.Dispose ();
				RememberMeNeverOption = null;
			}

			if (RememberMeStack != null) {
				RememberMeStack.Dispose ();
				RememberMeStack = null;
			}

			if (UserNameTextBox != null) {
				UserNameTextBox.Dispose ();
				UserNameTextBox = null;
			}

			if (UsersSearchField != null) {
				UsersSearchField.Dispose ();
				UsersSearchField = null;
			}

			if (UserTable != null) {
				UserTable.Dispose ();
				UserTable = null;
			}
		}
	}
}
