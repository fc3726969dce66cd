/*
 * When the nib's text field is wrapped, every occurrence of the hard-coded product literal in its
 * text is replaced with Constants.Branding.
 */
using System;
using AppKit;
using Foundation;
using FennoNo.SmartJobManager.Library;

namespace FennoNo.SmartJobManager.Mac.UiControls
{
    [Register("BrandedTextField")]
    public class BrandedTextField : NSTextField
    {
        public BrandedTextField(IntPtr handle) : base(handle)
        {
            StringValue = StringValue.Replace("FennoNo", Constants.Branding);
        }
    }
}
