using Foundation;

namespace FennoNo.SmartJobManager.Mac
{
	partial class UserInfoViewController
	{
		[Outlet]
		AppKit.NSScrollView AccountsScrollView { get; set; }

		[Outlet]
		AppKit.NSTableView AccountTable { get; set; }

		[Outlet]
		AppKit.NSTextField CustomLink { get; set; }

		[Outlet]
		AppKit.NSMenuItem HelpMenuItem { get; set; }

		[Action("AboutClicked:")]
		partial void AboutClicked(Foundation.NSObject sender);

		[Action("HelpClicked:")]
		partial void HelpClicked(Foundation.NSObject sender);

		[Action("JobsClicked:")]
		partial void JobsClicked(Foundation.NSObject sender);

		[Action("LoginClicked:")]
		partial void LoginClicked(Foundation.NSObject sender);

		[Action("LogoutClicked:")]
		partial void LogoutClicked(Foundation.NSObject sender);

		[Action("OpenLogClicked:")]
		partial void OpenLogClicked(Foundation.NSObject sender);

		[Action("QuitClicked:")]
		partial void QuitClicked(Foundation.NSObject sender);

		[Action("RefreshClicked:")]
		partial void RefreshClicked(Foundation.NSObject sender);

		[Action("SettingsClicked:")]
		partial void SettingsClicked(Foundation.NSObject sender);

		void ReleaseDesignerOutlets()
		{
			if (AccountsScrollView != null) {
				AccountsScrollView.Dispose();
				AccountsScrollView = null;
			}

			if (AccountTable != null) {
				AccountTable.Dispose();
				AccountTable = null;
			}

			if (HelpMenuItem != null) {
				HelpMenuItem.Dispose();
				HelpMenuItem = null;
			}

			if (CustomLink != null) {
				CustomLink.Dispose();
				CustomLink = null;
			}
		}
	}
}
