/*
 * Rounded push button built in code that runs a stored Action when clicked, by targeting itself
 * with the OnButtonClicked: selector. Its font is copied from a static helper button made by
 * NSButton.CreateButton, and its intrinsic width is 15 points wider than the base computes.
 */
using System;
using AppKit;
using CoreGraphics;
using Foundation;

namespace VELRENIA.Common.Mac.Controls
{
	[Register("CustomButton")]
	public class CustomButton : NSButton
	{
		private static NSButton _helperButton = NSButton.CreateButton("helper", () => { });
		private static nfloat WidthPadding = 15;
		private Action _action;

		public static CustomButton CreateButton(string title, Action action)
		{
			var button = new CustomButton {
				BezelStyle = NSBezelStyle.Rounded,
				Title = title,
			};
			// Both Target and Action must be set for a click to reach OnButtonClicked.
			button.Target = button;
			button.Action = new ObjCRuntime.Selector("OnButtonClicked:");
			button._action = action;
			button.Font = _helperButton.Font;
			return button;
		}

		public CustomButton(IntPtr handle) : base(handle)
		{
		}

		public CustomButton()
		{
		}

		public override void Layout()
		{
			base.Layout();
		}

		public override void InvalidateIntrinsicContentSize()
		{
			base.InvalidateIntrinsicContentSize();
		}

		public override CGSize IntrinsicContentSize
		{
			get
			{
				var size = base.IntrinsicContentSize;
				size.Width += WidthPadding;
				return size;
			}
		}

		[Action ("OnButtonClicked:")]
		public void OnButtonClicked (NSObject sender)
		{
			_action();
		}
	}
}
