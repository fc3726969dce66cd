using System;
using System.Linq;
using System.Threading.Tasks;
using FennoNo.SmartJobManager.Library;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Library.Notification;
using FennoNo.SmartJobManager.Library.Session;
using FennoNo.SmartJobManager.Library.UdpCaller;

using AppKit;
using Foundation;

namespace FennoNo.SmartJobManager.Mac.Control
{
	public class NotificationProvider:INotificationProvider
	{
		/// <summary>
		/// The action executed when popover is requested to show by clicking on menu bar icon and there are not notifications to be displayed.
		/// </summary>
		private Action _defaultPopoverShowAction;

		/// <summary>
		/// Initializes a new instance of the <see cref="NotificationProvider"/> class.
		/// </summary>
		public NotificationProvider()
		{
			_defaultPopoverShowAction = () =>
			{
				Task.Run(() =>
				{
					NSRunningApplication.CurrentApplication.InvokeOnMainThread(() =>
					{
						var popup = new UserInfoViewController(SessionManager.CurrentSession == null ? new User() : SessionManager.CurrentSession.User);
						MenuBarIcon.CurrentMenuBarIcon.ShowPopover(popup);
					});
				});
			};
		}

		/// <summary>
		/// Initializes the menu bar icon.
		/// </summary>
		public void InitializeMenuBarIcon()
		{
			MenuBarIcon.CurrentMenuBarIcon.ChangePopoverShowAction(_defaultPopoverShowAction);
		}

		/// <summary>
		/// Shows the user info.
		/// </summary>
		public void ShowUserInfo()
		{
			MenuBarIcon.CurrentMenuBarIcon.ChangePopoverShowAction(_defaultPopoverShowAction);
			MenuBarIcon.CurrentMenuBarIcon.ShowCurrentPopover();
		}

		/// <summary>
		/// Shows the job.
		/// </summary>
		/// <param name="job">Job.</param>
		/// <param name="isExternal">Is external.</param>
		public void ShowJob(Job job, bool isExternal = false)
		{
			MenuBarIcon.CurrentMenuBarIcon.ChangePopoverShowAction(null);
			JobNotificationViewController notificationWindow = null;

			bool printWithoutUserInteraction = false;
			NSRunningApplication.CurrentApplication.InvokeOnMainThread(() =>
			{
				notificationWindow = new JobNotificationViewController(job);
				printWithoutUserInteraction = !notificationWindow.NeedAccountOrProjectSelection;
			});

			// If no account or project selection is needed, the job is printed without showing the notification
			if (printWithoutUserInteraction)
			{
				try
				{
					Task.Run(async () =>
					{
						await notificationWindow.PrintWithoutUserInteractionAsync(); // If this fails an exception will throw
					}).GetAwaiter().GetResult();

					notificationWindow.CloseWithoutUserInteraction();
				}
				finally
				{
					MenuBarIcon.CurrentMenuBarIcon.ChangePopoverShowAction(_defaultPopoverShowAction);
				}
				return;
			}

			NSRunningApplication.CurrentApplication.InvokeOnMainThread(() =>
			{
				MenuBarIcon.CurrentMenuBarIcon.ShowPopover(notificationWindow);
			});

			// wait until job is resolved
			while (!notificationWindow.IsClosed)
			{
				Task.Delay(50).Wait();
			}

			MenuBarIcon.CurrentMenuBarIcon.ChangePopoverShowAction(_defaultPopoverShowAction);
		}

		/// <summary>
		/// Shows the popup.
		/// </summary>
		/// <param name="action">Action.</param>
		public void ShowPopup(PopupAction action)
		{
			Task.Run(() =>
			{
				var popup = new NSUserNotification
				{
					Title = action.Title,
					InformativeText = action.Text
				};
				NSUserNotificationCenter.DefaultUserNotificationCenter.DeliverNotification(popup);
			});
		}

		/// <summary>
		/// Shows the login.
		/// </summary>
		/// <param name="isExternal">Is external.</param>
		public void ShowLogin(bool isExternal = false)
		{
			MenuBarIcon.CurrentMenuBarIcon.ChangePopoverShowAction(null);
			NSRunningApplication.CurrentApplication.InvokeOnMainThread(() =>
			{
				MenuBarIcon.CurrentMenuBarIcon.ShowPopover(LoginViewController.Instance);
			});

			// Pauses execution of this method until the login popover isn't closed. This is because of LoginViewController is Singleton pattern with only one instance.
			while (!LoginViewController.IsClosed)
			{
				Task.Delay(50).Wait();
			}
			MenuBarIcon.CurrentMenuBarIcon.ChangePopoverShowAction(_defaultPopoverShowAction);
		}

		/// <summary>
		/// Shows the settings.
		/// </summary>
		public void ShowSettings()
		{
			MenuBarIcon.CurrentMenuBarIcon.ChangePopoverShowAction(null);
			NSRunningApplication.CurrentApplication.InvokeOnMainThread(() =>
			{
				MenuBarIcon.CurrentMenuBarIcon.ShowPopover(SettingsViewController.Instance);
			});
			MenuBarIcon.CurrentMenuBarIcon.ChangePopoverShowAction(_defaultPopoverShowAction);
		}

		public void ShowAbout()
		{
			MenuBarIcon.CurrentMenuBarIcon.ChangePopoverShowAction(null);
			NSRunningApplication.CurrentApplication.InvokeOnMainThread(() =>
			{
				MenuBarIcon.CurrentMenuBarIcon.ShowPopover(AboutViewController.Instance);
			});
			MenuBarIcon.CurrentMenuBarIcon.ChangePopoverShowAction(_defaultPopoverShowAction);
		}

		/// <summary>
		/// Shows the question.
		/// </summary>
		/// <returns>a Task with bool value, true if question was answered by user.</returns>
		/// <param name="question">Question.</param>
		public async Task<bool> ShowQuestion(Question question)
		{
			// Don't show the question screen if all fields are hidden
			if (question.Fields.All(x => x.Type == FieldTypes.Hidden))
			{
				return true;
			}

			UserInteractionViewController userInteraction = null;
			NSRunningApplication.CurrentApplication.InvokeOnMainThread(() =>
			{
				userInteraction = new UserInteractionViewController(question);
				MenuBarIcon.CurrentMenuBarIcon.ShowPopover(userInteraction);
			});

			// wait until question is resolved
			while (!userInteraction.IsClosed)
			{
				await Task.Delay(50);
			}

			return userInteraction.UserClosed;
		}
	}
}
