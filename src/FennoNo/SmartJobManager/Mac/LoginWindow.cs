/*
 * Backs the login window. At load it keeps a copy of every designed login tab so
 * SetTabAuthMethodVisible can later hide or restore tabs by label, and when no authentication info
 * is stored it fills the user table in user-list mode. OK passes the selected user name, or an
 * empty one, to LoginWindowController.Instance.LoginAsync; the search field filters the table's
 * data source; Cancel closes the window.
 */
using System;
using System.CodeDom.Compiler;
using System.Linq;
using System.Threading.Tasks;
using Foundation;
using AppKit;
using FennoNo.SmartJobManager.Library.Search;
using FennoNo.SmartJobManager.Library.Settings;
using FennoNo.SmartJobManager.Mac.Control;

namespace FennoNo.SmartJobManager.Mac
{
	[Register("LoginWindow")]
	public class LoginWindow : NSWindow
	{
		/// <summary>
		/// Snapshot of all tabs in designer order; the indexes given to SetTabAuthMethodVisible
		/// refer to this array, not to the tabs currently shown.
		/// </summary>
		private NSTabViewItem[] TabItems;

		private UserListDataSource Datasource { get; set; }

		private LoginWindowController LoginWindowController => (LoginWindowController)WindowController;

		[Outlet]
		private NSTextField CardTextBox { get; set; }

		[Outlet]
		private NSTabView NSTabLoginOptions { get; set; }

		[Outlet]
		private NSProgressIndicator OperationInProgress { get; set; }

		[Outlet]
		private NSSecureTextField PasswordTextBox { get; set; }

		[Outlet]
		private NSSecureTextField PINTextBox { get; set; }

		[Outlet]
		private NSPopUpButton RememberMeCmb { get; set; }

		[Outlet]
		private NSStackView RememberMeStackView { get; set; }

		[Outlet]
		private NSSearchField UsersSearchField { get; set; }

		[Outlet]
		private NSTableView UserTable { get; set; }

		[Outlet]
		private NSTextField UserTextBox { get; set; }

		public LoginWindow(System.IntPtr handle) : base(handle)
		{
		}

		[Export("initWithCoder:")]
		public LoginWindow(NSCoder coder) : base(coder)
		{
		}

		public override void AwakeFromNib()
		{
			// Guarded so a repeated AwakeFromNib cannot overwrite the full snapshot with a set
			// from which tabs were already removed.
			if (TabItems == null)
			{
				TabItems = new NSTabViewItem[NSTabLoginOptions.Items.Length];
				NSTabLoginOptions.Items.CopyTo(TabItems, 0);
			}
			base.AwakeFromNib();

			if (!UniversalSettings.HasUserAuthenticationInfo)
			{
				RefreshUserList();
			}

			// The shared close handler is attached once the window has finished loading.
			WillClose += Utils.OnWindowClosed;
		}

		public override void MakeKeyAndOrderFront(NSObject sender)
		{
			// A regular activation policy lets the application appear in the Dock and take focus
			// before the window is ordered front.
			NSApplication.SharedApplication.ActivationPolicy = NSApplicationActivationPolicy.Regular;

			base.MakeKeyAndOrderFront(sender);
		}

		public void SetTabAuthMethodVisible(int tabIndex, bool isVisible)
		{
			// Tabs are matched by Label, so showing an already visible tab or hiding a missing one
			// does nothing.
			if (isVisible && !NSTabLoginOptions.Items.Any(i => i.Label == TabItems[tabIndex].Label))
			{
				// When only the "Card" tab remains, the restored tab goes in front of it, since
				// its designed index could lie beyond the one-item list.
				if (NSTabLoginOptions.Items[0].Label == "Card" && NSTabLoginOptions.Items.Length == 1)
				{
					NSTabLoginOptions.Insert(TabItems[tabIndex], 0);
				}
				else
				{
					NSTabLoginOptions.Insert(TabItems[tabIndex], tabIndex);
				}
			}
			else if (!isVisible && NSTabLoginOptions.Items.Any(i => i.Label == TabItems[tabIndex].Label))
			{
				NSTabLoginOptions.Remove(NSTabLoginOptions.Items
					.FirstOrDefault(i => i.Label == TabItems[tabIndex].Label));
			}
		}

		private void RefreshUserList()
		{
			if (UniversalSettings.AuthenticationType != UniversalSettings.AuthenticationModes.UserList)
			{
				return;
			}

			// Each InvokeOnMainThread call waits for the main thread, so the spinner turns on, the
			// table gets its data source and delegate, and the spinner turns off, in that order.
			Task.Run(() =>
			{
				// Show spinner
				InvokeOnMainThread(() => LoginWindowController.Instance.Model.IsLoading = true);

				// Do the work
				InvokeOnMainThread(() =>
				{
					Datasource = new UserListDataSource();
					UserTable.DataSource = Datasource;
					UserTable.Delegate = new UserListTableDelegate(Datasource);
				});

				// Remove spinner
				InvokeOnMainThread(() => LoginWindowController.Instance.Model.IsLoading = false);
			});
		}

		[Action("CancelClicked:")]
		private void CancelClicked(NSObject sender)
		{
			Close();
		}

		[Action("OkClicked:")]
		private async void OkClicked(NSObject sender)
		{
			var userName = string.Empty;
			// A user name comes only from a selected row in user-list mode; otherwise LoginAsync
			// receives an empty string.
			if (UniversalSettings.AuthenticationType == UniversalSettings.AuthenticationModes.UserList && UserTable.SelectedRow > -1)
			{
				userName = Datasource.Data[(int)UserTable.SelectedRow].Username;
			}

			await LoginWindowController.Instance.LoginAsync(userName);
		}

		[Action("UsersSearchChanged:")]
		private void UsersSearchChanged(NSSearchField sender)
		{
			// Filtering is left to the data source, which matches the text anywhere in a user's
			// code or name.
			Datasource.DoSearch(sender.StringValue, SearchMode.Contains, SearchProperty.CodeOrName);
		}

		/// <summary>
		/// Disposes each connected outlet and sets it to null, so a second call does nothing.
		/// </summary>
		private void ReleaseDesignerOutlets()
		{
			if (CardTextBox != null)
			{
				CardTextBox.Dispose();
				CardTextBox = null;
			}

			if (NSTabLoginOptions != null)
			{
				NSTabLoginOptions.Dispose();
				NSTabLoginOptions = null;
			}

			if (OperationInProgress != null)
			{
				OperationInProgress.Dispose();
				OperationInProgress = null;
			}

			if (PasswordTextBox != null)
			{
				PasswordTextBox.Dispose();
				PasswordTextBox = null;
			}

			if (PINTextBox != null)
			{
				PINTextBox.Dispose();
				PINTextBox = null;
			}

			if (RememberMeCmb != null)
			{
				RememberMeCmb.Dispose();
				RememberMeCmb = null;
			}

			if (RememberMeStackView != null)
			{
				RememberMeStackView.Dispose();
				RememberMeStackView = null;
			}

			if (UserTextBox != null)
			{
				UserTextBox.Dispose();
				UserTextBox = null;
			}

			if (UsersSearchField != null)
			{
				UsersSearchField.Dispose();
				UsersSearchField = null;
			}

			if (UserTable != null)
			{
				UserTable.Dispose();
				UserTable = null;
			}
		}
	}
}
