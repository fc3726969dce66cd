/*
 * Runs the fallback dialog in which the user types a printer address. The constructor loads the
 * "TextBoxFallback" nib and fills Model with the same translated texts as the list dialog.
 * PrinterAddress and PrintButtonEnabled are exposed as observable keys. Each change of the address
 * recomputes whether printing is allowed: a blank or whitespace-only address disables it. Print
 * closes the window and raises FallBackWindowClosed with Ok and the address exactly as typed.
 * Cancel does the same with Canceled and null. Unlike the list dialog, there is no availability
 * checking and no timer to stop.
 */
using System;
using AppKit;
using CoreGraphics;
using Foundation;
using FennoNo.SmartJobManager.Library.Session;
using FennoNo.SmartJobManager.Library;
using VELRENIA.Common.InterprocessMessages;
using VELRENIA.Common;

namespace FennoNo.SmartJobManager.Mac.Fallback.TextBox
{

    [Register("TextBoxFallbackController")]
    public class TextBoxFallbackController : NSWindowController
    {
        private bool _printButtonEnabled;
        private string _printerAddress;

        [Export("PrintButtonEnabled")] 
        public bool PrintButtonEnabled
        {
            get => _printButtonEnabled;
            set
            {
                // Will/DidChangeValue under "PrintButtonEnabled" let a bound button follow this
                // flag.
                WillChangeValue("PrintButtonEnabled");
                _printButtonEnabled = value;
                DidChangeValue("PrintButtonEnabled");
            }
        }

        [Export("PrinterAddress")] 
        public string PrinterAddress
        {
            get => _printerAddress;
            set
            {
                WillChangeValue("PrinterAddress");
                _printerAddress = value;
                DidChangeValue("PrinterAddress");
                // Updated after the address notification. For example, "   " gives false, while "
                // x " gives true and is later sent untrimmed.
                PrintButtonEnabled = !string.IsNullOrWhiteSpace(value);
            }
        }
        [Export("Model")]
        public Model Model { get; set; } = new Model();
        /// <summary>
        /// Raised once by whichever button handler runs, and invoked directly, so a handler must be
        /// attached before the user can click.
        /// </summary>
        public EventHandler<FallbackNotificationResult> FallBackWindowClosed;

        public TextBoxFallbackController(IntPtr handle) : base(handle)
        {
        }

        [Export("initWithCoder:")]
        public TextBoxFallbackController(NSCoder coder) : base(coder)
        {
        }

        [Export("WindowTitle")]
        public string WindowTitle
        {
            get
            {
                // Constants.Branding fills argument {0} of the translated title.
                return string.Format(SessionManager.LanguageController.GetTranslation("FallbackWindowTitle"), Constants.Branding);
            }
        }

        /// <summary>
        /// Loads the "TextBoxFallback" nib and fills in the texts before the window is shown.
        /// </summary>
        public TextBoxFallbackController(string jobName) : base("TextBoxFallback")
        {
            this.Model.ServerNotReached = string.Format(SessionManager.LanguageController.GetTranslation("ServerNotReachable"), Constants.Branding);
            this.Model.Description = SessionManager.LanguageController.GetTranslation("SelectFallbackPrinter");
            this.Model.PrintButtonText = SessionManager.LanguageController.GetTranslation("Print");
            this.Model.CancelButtonText = SessionManager.LanguageController.GetTranslation("Cancel");
            // The job name is argument {0} of the "FallbackJobLabel" format.
            this.Model.JobLabel = string.Format(SessionManager.LanguageController.GetTranslation("FallbackJobLabel"), jobName);
        }

        public override void AwakeFromNib()
        {
            base.AwakeFromNib();
        }

        /// <summary>
        /// Returns the main window of this controller
        /// </summary>
        public TextBoxFallback Window
        {
            // The cast throws if the nib's window is not a TextBoxFallback.
            get { return (TextBoxFallback)base.Window; }
        }

        /// <summary>
        /// Callback is called after user has clicked on cancel button.
        /// Closes the main window and triggers window closed event
        /// </summary>
        [Action("OnCancelButtonClicked:")]
        private void OnCancelButtonClicked(NSButton sender)
        {
            // The window is closed before the result is raised, so handlers see it already closed.
            Window.Close();
             FallBackWindowClosed(this, new FallbackNotificationResult(FallbackWindowMessageResultCode.Canceled, null));
        }

        /// <summary>
        /// Callback is called after user has clicked on print button.
        /// Closes the main window and triggers window closed event
        /// </summary>
        [Action("OnPrintButtonClicked:")]
        private void OnPrintButtonClicked(NSButton sender)
        {
            Window.Close();
            // Sends the raw PrinterAddress, which, with the button enabled, is not null or blank.
            FallBackWindowClosed(this, new FallbackNotificationResult(FallbackWindowMessageResultCode.Ok, PrinterAddress));
        }

        private void ReleaseDesignerOutlets()
        {
        }
    }
}
