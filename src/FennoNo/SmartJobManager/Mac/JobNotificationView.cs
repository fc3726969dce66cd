/*
 * Registers an AppKit view under the Objective-C name JobNotificationView. Both the native-handle
 * and coder constructors call Initialize, which has no body.
 */
using System;
using Foundation;
using AppKit;
using CoreGraphics;

namespace FennoNo.SmartJobManager.Mac
{
	[Register ("JobNotificationView")]
	public class JobNotificationView : NSView
	{
		public JobNotificationView (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public JobNotificationView (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		void Initialize ()
		{
		}

		void ReleaseDesignerOutlets ()
		{
		}
	}
}
