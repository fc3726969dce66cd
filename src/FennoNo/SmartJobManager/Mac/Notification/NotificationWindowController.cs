/*
 * Drives one notification window loaded from the "Notification" nib. The constructor fills the
 * bindable Model and Brand and prepares a timer. AwakeFromNib starts the timer only for
 * non-interactive notifications, and its expiry closes the window on the main thread. Every way of
 * closing raises WindowClosed with true (yes), false (cancel or timeout) or null (dismiss). The
 * notification controller uses this value to report the answer and advance its queue.
 */
using System;
using System.Timers;
using AppKit;
using Foundation;
using FennoNo.SmartJobManager.Library;

namespace FennoNo.SmartJobManager.Mac.Notification
{
    [Register("NotificationWindowController")]
    public class NotificationWindowController : NSWindowController
    {
        Model _model;
        [Export("Model")]
        public Model Model
        {
            get { return _model; }
            set
            {
                // The will/did change calls raise key-value notifications, so nib bindings on
                // Model refresh after assignment.
                WillChangeValue("Model");
                _model = value;
                DidChangeValue("Model");
            }
        }

        readonly Timer _timer;
        public EventHandler<bool?> WindowClosed;

        BrandModel _brandModel;
        [Export("Brand")]
        public BrandModel Brand
        {
            get
            {
                return _brandModel;
            }
            set
            {
                WillChangeValue("Brand");
                _brandModel = value;
                DidChangeValue("Brand");
            }
        }

        #region Constructors

        // Called when created from unmanaged code
        public NotificationWindowController(IntPtr handle) : base(handle)
        {
        }

        // Called when created directly from a XIB file
        [Export("initWithCoder:")]
        public NotificationWindowController(NSCoder coder) : base(coder)
        {
        }

        // Call to load from the XIB/NIB file
        public NotificationWindowController(VELRENIA.Common.Notification notification) : base("Notification")
        {
            Model = new Model(notification);
            Brand = new BrandModel(Constants.Branding);

            _timer = new Timer();
            _timer.Elapsed += new ElapsedEventHandler((object source, ElapsedEventArgs e) =>
            {
                // Stopped first so the timer fires only once. The close is marshalled to the main
                // thread because Elapsed runs on a thread-pool thread.
                _timer.Stop();
                NSRunLoop.Main.BeginInvokeOnMainThread(() =>
                {
                    Window.Close();
                    WindowClosed.Invoke(this, false);
                });
            });
            // A positive Timeout is used as milliseconds, so 3000 gives 3000 ms; zero or a
            // negative value falls back to 5000 ms.
            _timer.Interval = (notification.Timeout > 0) ? TimeSpan.FromMilliseconds(notification.Timeout).TotalMilliseconds : 5000;
        }

        #endregion

        public override void AwakeFromNib()
        {
            base.AwakeFromNib();

            // Interactive notifications wait for a button press, so they are not closed by the
            // timer.
            if (!Model.UserInteractive)
            {
                _timer.Start();
            }
        }

        //strongly typed window accessor
        public new Notification Window
        {
            get
            {
                return (Notification)base.Window;
            }
        }

        [Action("OnCancelButtonClicked:")]
        void OnCancelButtonClicked(NSButton sender)
        {
            _timer.Stop();
            Window.Close();
            WindowClosed.Invoke(this, false);
        }

        [Action("OnDismissButtonClicked:")]
        void OnDismissButtonClicked(NSButton sender)
        {
            // Dismiss passes null, so the notification controller sends no NotificationResult for
            // it.
            _timer.Stop();
            Window.Close();
            WindowClosed.Invoke(this, null);
        }

        [Action("OnYesButtonClicked:")]
        void OnYesButtonClicked(NSButton sender)
        {
            _timer.Stop();
            Window.Close();
            WindowClosed.Invoke(this, true);
        }
    }
}
