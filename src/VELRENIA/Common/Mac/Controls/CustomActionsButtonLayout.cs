/*
 * Stack view that, once placed in a window, sets to 20 points the constant of every content-view
 * constraint that involves it.
 */
using System;
using AppKit;
using CoreGraphics;
using Foundation;

namespace VELRENIA.Common.Mac.Controls
{
	[Register("CustomActionsButtonLayout")]
	public class CustomActionsButtonLayout : NSStackView
	{
		private static nfloat StandardValue = 20;
		public CustomActionsButtonLayout(IntPtr handle) : base(handle)
		{
		}

		public override void ViewDidMoveToWindow()
		{
			base.ViewDidMoveToWindow();

			if (this.Window == null)
				return;

			foreach (var constraint in this.Window.ContentView.Constraints)
			{
				// The non-short-circuit | evaluates both sides; a match on either item is enough.
				if (constraint.FirstItem == this | constraint.SecondItem == this)
				{
					constraint.Constant = StandardValue;
				}
			}
		}
	}
}
