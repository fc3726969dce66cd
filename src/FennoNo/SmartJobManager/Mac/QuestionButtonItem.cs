/*
 * Empty NSView subclass registered under its class name; QuestionButtonItemController casts its
 * View to this type, and both constructors call an empty Initialize.
 */
using Foundation;
using System;
using AppKit;
using CoreAnimation;
using CoreGraphics;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Mac.ViewModels;

namespace FennoNo.SmartJobManager.Mac
{
	[Register("QuestionButtonItem")]
	public class QuestionButtonItem : NSView
	{
		public QuestionButtonItem(IntPtr handle) : base(handle)
		{
			Initialize();
		}

		[Export("initWithCoder:")]
		public QuestionButtonItem(NSCoder coder) : base(coder)
		{
			Initialize();
		}

		void Initialize ()
		{
		}
	}
}
