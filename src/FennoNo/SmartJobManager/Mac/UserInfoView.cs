/*
 * Empty NSView subclass registered under its class name so interface files can create it; both
 * constructors call an empty Initialize.
 */
using Foundation;
using System;
using AppKit;
using CoreAnimation;
using CoreGraphics;

namespace FennoNo.SmartJobManager.Mac
{
	[Register("UserInfoView")]
	public class UserInfoView : NSView
	{
		public UserInfoView(IntPtr handle) : base(handle)
		{
			Initialize();
		}

		[Export("initWithCoder:")]
		public UserInfoView(NSCoder coder) : base(coder)
		{
			Initialize();
		}

		void Initialize ()
		{
		}
	}
}
