using System;
using System.Timers;
using AppKit;
using CoreGraphics;
using Foundation;
using System.Threading.Tasks;
using FennoNo.SmartJobManager.Library.Notification;
using FennoNo.SmartJobManager.Library.Session;

namespace FennoNo.SmartJobManager.Mac.Control
{
	public class MenuBarIcon
	{
		private readonly string IconNormal = Library.Constants.Branding + ".png";
		private readonly string IconGray = Library.Constants.Branding + "_grey";
		private readonly string IconAlert = Library.Constants.Branding + "_alert";

		private readonly Timer iconFlashTimer = new Timer(1000);
		private readonly NSPopover statusBarPopover = new NSPopover
		{
			Behavior = NSPopoverBehavior.Transient
		};

		/// <summary>
		/// The action executed when popover should be showed.
		/// </summary>
		private Action _popoverShowAction;

		/// <summary>
		/// variable to check if flashing icon status changed.
		/// </summary>
		private bool _isFlashing;

		/// <summary>
		/// Event that is triggered when <see cref="isFlashing"/> property is changed.
		/// </summary>
		private event EventHandler<bool> IconFlashingStateChanged;

		/// <summary>
		/// Gets or sets the current menu bar icon.
		/// </summary>
		/// <value>The current menu bar icon.</value>
		public static MenuBarIcon CurrentMenuBarIcon {
			get;
			set;
		}

		private NSStatusItem statusBarIcon;
		private NSViewController currentPopoverView;

		/// <summary>
		/// Gets or sets a value if the menu bar icon should flash.
		/// </summary>
		/// <value><c>true</c> if is flashing; otherwise, <c>false</c>.</value>
		private bool isFlashing
		{
			get => _isFlashing;
			set
			{
				if (value != isFlashing)
				{
					_isFlashing = value;
					IconFlashingStateChanged?.Invoke(this, value);
				}
			}
		}

		/// <summary>
		/// The different states of the menubaricon
		/// </summary>
		private enum ImageStates
		{
			Connected,
			Disconnected,
			Flash
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="MenuBarIcon"/> class.
		/// </summary>
		public MenuBarIcon()
		{
			IconFlashingStateChanged += MenuBarIcon_IconFlashingStateChanged;
			iconFlashTimer.Elapsed += IconFlashTimer_Elapsed;

			SessionManager.ConnectionStateChanged += ConnectionChanged;
			Library.Notification.JobManager.JobsListChanged += JobManager_JobsListChanged;

			GenerateMenuBarIcon();
		}

		/// <summary>
		/// Simple way how to change the icon when user successfully logs in.
		/// </summary>
		public void UpdateIconImage()
		{
			NSRunningApplication.CurrentApplication.InvokeOnMainThread(() =>
			{
				UpdateIconImage(SessionManager.IsConnected ? ImageStates.Connected : ImageStates.Disconnected);
			});
		}

		/// <summary>
		/// Change icon image depening on the state.
		/// </summary>
		/// <param name="status"><see cref="ImageStates"/> Icon state.</param>
		private void UpdateIconImage(ImageStates status)
		{
			if (statusBarIcon.Button.Image != null)
			{
				statusBarIcon.Button.Image.Dispose();
			}

			switch (status)
			{
				case ImageStates.Connected:
					statusBarIcon.Button.Image = NSImage.ImageNamed(IconNormal);
					break;
				case ImageStates.Disconnected:
					statusBarIcon.Button.Image = NSImage.ImageNamed(IconGray);
					break;
				case ImageStates.Flash:
					statusBarIcon.Button.Image = NSImage.ImageNamed(IconAlert);
					break;
			}

			statusBarIcon.Button.Image.Size = new CGSize(17, 17);
		}

		/// <summary>
		/// Changes the popover show action, executed when menu bar icon is clicked.
		/// </summary>
		/// <param name="action">Action to be executed when no other notification is shown, by default <see cref="DisplayPopover(NSViewController)"/></param>
		public void ChangePopoverShowAction(Action action = null)
		{
			_popoverShowAction = action ?? (() =>
			{
				DisplayPopover(currentPopoverView);
			});
		}

		/// <summary>
		/// Shows the popover.
		/// </summary>
		/// <param name="view">View.</param>
		public void ShowPopover(NSViewController view)
		{
			if (!SessionManager.IsConnected)
			{
				Task.Run(async () =>
				{
					await SessionManager.Connect();
				});
			}

			var last = currentPopoverView;
			currentPopoverView = view;

			last?.ViewWillDisappear(); //memory leak in The Cocoa framework for macOS 10.15. https://stackoverflow.com/questions/57515065/h-iosurfaceclientreleasepurgeablesurfaces-autoreleasepool-leaked-userinfo
			if (statusBarIcon.Button.Window.Frame.Y == NSScreen.MainScreen.Frame.Height && last == null)
			{
				UserFullScreen();
			}
			else
			{
				DisplayPopover(currentPopoverView);
			}
		}

		/// <summary>
		/// Displays the popover.
		/// </summary>
		/// <param name="view">View.</param>
		public void DisplayPopover(NSViewController view)
		{
			statusBarPopover.ContentViewController = view;
			statusBarPopover.ContentSize = view.View.Frame.Size;
			statusBarPopover.Show(statusBarIcon.Button.Bounds, statusBarIcon.Button, NSRectEdge.MinYEdge);
		}

		/// <summary>
		/// Removes the popover.
		/// </summary>
		public void RemovePopover()
		{
			HidePopover();
			currentPopoverView?.Dispose();
			currentPopoverView = null;
		}

		/// <summary>
		/// Hides the popover.
		/// </summary>
		public void HidePopover()
		{
			statusBarPopover.Close();
		}

		/// <summary>
		/// Shows the current popover. This call <see cref="_popoverShowAction"/> action,
		/// which should be <see cref="DisplayPopover(NSViewController)"/> or a method that finally calls this method.
		/// </summary>
		public void ShowCurrentPopover()
		{
			_popoverShowAction?.Invoke();
		}

		/// <summary>
		/// Generates the menu bar icon.
		/// </summary>
		private void GenerateMenuBarIcon()
		{
			statusBarIcon = NSStatusBar.SystemStatusBar.CreateStatusItem(NSStatusItemLength.Square);
			statusBarIcon.Button.Activated += StatusBarIconClicked;
			UpdateIconImage();
		}

		/// <summary>
		/// Handles the user's click on top bar icon.
		/// </summary>
		/// <param name="sender">Sender.</param>
		/// <param name="e">Event args.</param>
		private void StatusBarIconClicked(object sender, EventArgs e)
		{
			if (!statusBarPopover.Shown)
			{
				ShowCurrentPopover();
			}
			else
			{
				HidePopover();
			}
		}

		/// <summary>
		/// Handles the case when the application is in fullscreen modus.
		/// If the app is in fullscreen it is hidden so the use has a visual this the app is and received the print job.
		/// </summary>
		private void UserFullScreen()
		{
			var jobNotification = new NSUserNotification
			{
				Title = "JobReceivedTitle".Translate(),
				InformativeText = "JobReceivedDescription".Translate()
			};
			NSUserNotificationCenter.DefaultUserNotificationCenter.DeliverNotification(jobNotification);
			Task.Run(() =>
			{
				Task.Delay(5000).Wait();
				NSUserNotificationCenter.DefaultUserNotificationCenter.RemoveDeliveredNotification(jobNotification);
			});
		}

		#region Events

		/// <summary>
		/// Event: connection changed events by updated menu bar icon
		/// </summary>
		/// <param name="sender">Sender.</param>
		/// <param name="e">Event args (true = connected , false = disconnected).</param>
		private void ConnectionChanged(object sender, bool e)
		{
			//check if connection was lost
			if (!e)
			{
				isFlashing = false;
			}

			UpdateIconImage();
		}

		/// <summary>
		/// Event: Jobs list Changed
		/// </summary>
		/// <param name="sender">Sender.</param>
		/// <param name="e">EventArgs.</param>
		private void JobManager_JobsListChanged(object sender, EventArgs e)
		{
			isFlashing = Library.Notification.JobManager.JobCount > 0;
			UpdateIconImage();
		}

		/// <summary>
		/// Event: Icon Flashing State Changed
		/// </summary>
		/// <param name="sender">Sender.</param>
		/// <param name="e">Event args (true = change state).</param>
		private void MenuBarIcon_IconFlashingStateChanged(object sender, bool e)
		{
			if (e)
			{
				iconFlashTimer.Start();
			}
			else
			{
				iconFlashTimer.Stop();
				UpdateIconImage();
			}
		}

		/// <summary>
		/// Event: Icon Flash Timer
		/// </summary>
		/// <param name="sender">Sender.</param>
		/// <param name="e">Event args.</param>
		/// <remarks>
		/// Triggred by flashing icon timer which change menu bar icon
		/// </remarks> 
		private void IconFlashTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			if (!isFlashing)
			{
				return;
			}

			NSRunningApplication.CurrentApplication.InvokeOnMainThread(() =>
			{
				if (isFlashing && statusBarIcon.Button.Image.Name != IconAlert)
				{
					UpdateIconImage(ImageStates.Flash);
				}
				else
				{
					UpdateIconImage();
				}
			});
		}

		#endregion
	}
}
