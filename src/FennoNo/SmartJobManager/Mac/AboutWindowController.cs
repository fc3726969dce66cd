/*
 * Controller for the About window: the parameterless constructor loads the window resource named
 * "AboutWindow", and the Window property hides the base property to return that window typed as
 * AboutWindow.
 */
using System.CodeDom.Compiler;
using Foundation;
using AppKit;

namespace FennoNo.SmartJobManager.Mac
{
	[Register("AboutWindowController")]
	public class AboutWindowController : NSWindowController
	{
		public AboutWindowController(System.IntPtr handle) : base(handle)
		{
		}

		[Export("initWithCoder:")]
		public AboutWindowController(NSCoder coder) : base(coder)
		{
		}

		public AboutWindowController() : base("AboutWindow")
		{
		}

		public override void AwakeFromNib()
		{
			base.AwakeFromNib();
		}

		public new AboutWindow Window
		{
			get { return (AboutWindow)base.Window; }
		}
	}
}
