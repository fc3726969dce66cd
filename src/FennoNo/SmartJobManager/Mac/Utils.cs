/*
 * Window helpers shared across the app. One brings a controller's window to the front and
 * activates the app. The other drops the app back to accessory mode when the last window closes.
 */
using System;
using System.Linq;
using AppKit;
using Foundation;
using FennoNo.SmartJobManager.Mac.ViewModels;

namespace FennoNo.SmartJobManager.Mac
{
	public static class Utils
	{
		public static void MoveWindowToFront(NSWindowController controller, bool center = true)
		{
			// InvokeOnMainThread runs synchronously when already on the main thread, so callers
			// can reposition the window right after this returns.
			NSRunningApplication.CurrentApplication.InvokeOnMainThread(() =>
			{
				controller.ShowWindow(null);
				if (center)
					controller.Window.Center();
				controller.Window.MakeKeyAndOrderFront(NSRunningApplication.CurrentApplication);
				NSApplication.SharedApplication.ActivateIgnoringOtherApps(true);
			});
		}

		public static void OnWindowClosed(object sender, EventArgs e)
		{
			//Check if there's no other windows except this one
			if (NSApplication.SharedApplication.Menu.Items[3].Submenu.Items.Where(item => item.Class.Name == "NSWindowRepresentingMenuItem").Count() <= 1)
				NSApplication.SharedApplication.ActivationPolicy = NSApplicationActivationPolicy.Accessory;
		}
	}
}
