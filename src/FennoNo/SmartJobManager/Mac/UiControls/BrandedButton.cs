/*
 * When the nib's button is wrapped, every occurrence of the hard-coded product literal in its
 * title is replaced with Constants.Branding.
 */
using System;
using AppKit;
using Foundation;
using FennoNo.SmartJobManager.Library;

namespace FennoNo.SmartJobManager.Mac.UiControls
{
    [Register("BrandedButton")]
    public class BrandedButton : NSButton
    {
        public BrandedButton(IntPtr handle) : base(handle)
        {
            Title = Title.Replace("FennoNo", Constants.Branding);
        }
    }
}
