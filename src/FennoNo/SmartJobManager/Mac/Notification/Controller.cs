/*
 * Shows server-sent notifications one at a time and returns the user's answer. Each
 * ShowNotification message, or a direct ShowNotification call, resets the menu bar popover action.
 * It then, on the main thread, either opens a NotificationWindowController or queues the
 * notification if a window is already open. _lock guards the open-window reference and the queue.
 * Closing a window clears the reference, sends a NotificationResult when the answer is not null,
 * and shows the next queued item.
 */
using VELRENIA.Common.InterprocessMessages;
using AppKit;
using Foundation;
using System;
using System.Collections.Generic;

namespace FennoNo.SmartJobManager.Mac.Notification
{
    public class Controller
    {
        Action _defaultPopoverShowAction;
        readonly MessageManager _messageManager;
        readonly object _lock = new object();
        NotificationWindowController _windowController;
        readonly Queue<VELRENIA.Common.Notification> _notificationQueue = new Queue<VELRENIA.Common.Notification>();

        public Controller(MessageManager messageManager)
        {
            // The popover action hops to a worker thread and back to the main thread. It then
            // shows a user-info view for the current session's user, or for an empty User when no
            // session exists.
            _defaultPopoverShowAction = () =>
            {
                System.Threading.Tasks.Task.Run(() => NSRunningApplication.CurrentApplication.InvokeOnMainThread(() =>
                {
                    var userInfoController = new UserInfoViewController(Library.Session.SessionManager.CurrentSession == null ?
                        new Library.ApiModels.User() : Library.Session.SessionManager.CurrentSession.User,
                        messageManager);
                    Control.MenuBarIcon.CurrentMenuBarIcon.ShowPopover(userInfoController);
                }));
            };

            _messageManager = messageManager;
			_messageManager.Subscribe<ShowNotification>((ShowNotification message) =>
			{
				ShowNotification(message.Notification);
			});
        }

        public void ShowNotification(VELRENIA.Common.Notification notification)
        {
            Control.MenuBarIcon.CurrentMenuBarIcon.ChangePopoverShowAction(_defaultPopoverShowAction);

            // BeginInvoke queues the work instead of running it inline, so a call made from
            // OnWindowClosed opens the next window only after the closing one has finished its
            // handler.
            NSRunLoop.Main.BeginInvokeOnMainThread(() =>
            {
                lock (_lock)
                {
                    if (_windowController != null)
                    {
                        _notificationQueue.Enqueue(notification);
                        return;
                    }

                    _windowController = new NotificationWindowController(notification);
                    _windowController.WindowClosed += OnWindowClosed;
					Utils.MoveWindowToFront(_windowController, true);
					// Runs after MoveWindowToFront has centered the window, so this corner
					// position replaces the centering.
					_windowController.Window.SetToLeftUpperCorner();
                }
            });
        }

        void OnWindowClosed(object sender, bool? result)
        {
            lock (_lock)
            {
                _windowController = null;
                // A null result (dismiss) sends nothing; true or false is reported to the server.
                if (result != null)
                {
                    _messageManager.SendMessageToServer(new NotificationResult(result.Value));
                }
                
                if (_notificationQueue.Count > 0)
                {
                    ShowNotification(_notificationQueue.Dequeue());
                }
            }
        }
    }
}
