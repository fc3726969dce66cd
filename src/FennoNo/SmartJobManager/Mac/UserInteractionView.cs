/*
 * Empty NSView subclass registered under its class name; UserInteractionViewController casts its
 * View to this type, and both constructors call an empty Initialize.
 */
using Foundation;
using System;
using AppKit;
using CoreAnimation;
using CoreGraphics;

namespace FennoNo.SmartJobManager.Mac
{
	[Register("UserInteractionView")]
	public class UserInteractionView : NSView
	{
		public UserInteractionView(IntPtr handle) : base(handle)
		{
			Initialize();
		}

		[Export("initWithCoder:")]
		public UserInteractionView(NSCoder coder) : base(coder)
		{
			Initialize();
		}

		void Initialize ()
		{
		}
	}
}
