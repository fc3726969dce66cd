/*
 * Defines the notification window and the objects its nib binds to. Notification hides the title
 * bar and the standard buttons and floats above normal windows. It makes the app a regular app
 * while shown and passes its close to Utils.OnWindowClosed. BrandModel and Model are
 * Objective-C-registered wrappers whose exported properties supply the logo, brand name and
 * notification texts to bindings.
 */
using System;
using System.Timers;
using AppKit;
using CoreGraphics;
using Foundation;


namespace FennoNo.SmartJobManager.Mac.Notification
{
    [Register("Notification")]
    public class Notification : NSWindow
    {
        /// <summary>
        /// Gap in points kept between the window and the main screen's right and top edges.
        /// </summary>
        static int Padding = 15; 

        public Notification(IntPtr handle) : base(handle)
        {
            IsOpaque = false;
            TitlebarAppearsTransparent = true;
            TitleVisibility = NSWindowTitleVisibility.Hidden;
            ShowsToolbarButton = false;
            // FullSizeContentView lets the content extend under the transparent title bar. The
            // standard buttons are hidden below, each only if AppKit returned it.
            StyleMask = NSWindowStyle.Titled | NSWindowStyle.FullSizeContentView;
            var close = StandardWindowButton(NSWindowButton.CloseButton);
            var fullScreen = StandardWindowButton(NSWindowButton.FullScreenButton);
            var hide = StandardWindowButton(NSWindowButton.MiniaturizeButton);
            var zoom = StandardWindowButton(NSWindowButton.ZoomButton);
            if (close != null)
                close.Hidden = true;
            if (fullScreen != null)
                fullScreen.Hidden = true;
            if (hide != null)
                hide.Hidden = true;
            if (zoom != null)
                zoom.Hidden = true;
            AnimationBehavior = NSWindowAnimationBehavior.AlertPanel;
            // When the window closes, Utils.OnWindowClosed may switch the app back to accessory
            // mode, undoing the policy change in MakeKeyAndOrderFront.
            this.WillClose += Utils.OnWindowClosed;
        }

        [Export("initWithCoder:")]
        public Notification (NSCoder coder) : base (coder)
		{
		}

		public override void AwakeFromNib()
		{
            base.AwakeFromNib();
			Level = NSWindowLevel.Floating;
		}

        public override void MakeKeyAndOrderFront(NSObject sender)
        {
            // A regular activation policy is set first so the app can become active and this
            // window can take key status.
            NSApplication.SharedApplication.ActivationPolicy = NSApplicationActivationPolicy.Regular;
            base.MakeKeyAndOrderFront(sender);
        }

        public void SetToLeftUpperCorner()
        {
            // Example: a 1440x900 main screen at origin (0,0) and a 360x100 window give x = 1440 -
            // 360 - 15 = 1065 and y = 900 - 100 - 20 - 15 = 765. The window then sits 15 points
            // from the right edge with its top 35 points below the screen top. Adding the screen's
            // X and Y keeps this placement on a screen whose frame does not start at the origin.
            SetFrameOrigin(new CGPoint(NSScreen.MainScreen.Frame.Width - Frame.Width
                - Padding + NSScreen.MainScreen.Frame.X , 
                NSScreen.MainScreen.Frame.Height - Frame.Height - 20 - Padding + NSScreen.MainScreen.Frame.Y));       
        }

	}

    [Register("BrandModel")]
    public class BrandModel : NSObject
    {
        [Export("Logo")]
        public NSImage Logo { get; private set; }

        [Export("Name")]
        public string Name { get; private set; }

        public BrandModel(string brandName)
        {
            // For brand X the displayed name is "X Desktop Client", and the logo is the image
            // named X, resized to 18x18 points.
            Name = brandName + " Desktop Client";
            Logo = NSImage.ImageNamed(brandName);
            Logo.Size = new CGSize(18, 18);
        }
    }

    [Register("NotificationModel")]
    public class Model : NSObject
    {
        [Export("UserInteractive")]
        public bool UserInteractive { get; set; }

        [Export("Title")]
        public string Title { get; set; } = string.Empty;

        [Export("Body")]
        public string Body { get; set; } = string.Empty;

        [Export("YesButtonText")]
        public string YesButtonText { get; set; } = string.Empty;

        [Export("CancelButtonText")]
        public string CancelButtonText { get; set; } = string.Empty;

        /// <summary>
        /// Copies the notification's fields once; the exported properties then serve them to the
        /// nib's bindings.
        /// </summary>
        public Model(VELRENIA.Common.Notification notification)
        {
            Title = notification.Title;
            Body = notification.Body;
            UserInteractive = notification.UserInteractive;
            YesButtonText = notification.YesButtonText;
            CancelButtonText = notification.CancelButtonText;
        }
    }
}
