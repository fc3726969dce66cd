/*
 * Runs the dialog that asks the user to pick a fallback printer from a list. The constructor loads
 * the "Window" nib and fills Model with translated texts. AwakeFromNib configures the table, wires
 * the data source and delegate through the Printers setter, starts the availability checker and
 * routes the title-bar close button to the cancel handler. After each check, the table is reloaded
 * on the main thread and the selected row is restored if it is still selectable. Print and Cancel
 * both stop the checker, close the window and raise FallBackWindowClosed. Print reports Ok with
 * the selected printer's IP, and Cancel reports Canceled with null.
 */
using System;
using System.Collections.Generic;
using AppKit;
using CoreGraphics;
using Foundation;
using VELRENIA.Common;
using VELRENIA.Common.Fallback;
using VELRENIA.Common.InterprocessMessages;
using FennoNo.SmartJobManager.Library.Session;
using FennoNo.SmartJobManager.Library;

namespace FennoNo.SmartJobManager.Mac.Fallback.LastUsedPrinters
{
    [Register("WindowController")]
    public class WindowController : NSWindowController
    {
        /// <summary>
        /// Rows map to indexes of this list because PrinterListDataSource copies it in the same
        /// order; OnPrintButtonClicked relies on this.
        /// </summary>
        private List<Printer> _printers = new List<Printer>();
        private PrinterCheckerAvailability _printerChecker;
        private bool _printerIsSelected;

        [Export("PrinterIsSelected")]
        public bool PrinterIsSelected
        {
            get => _printerIsSelected;
            set
            {
                // Will/DidChangeValue bracket the write so that observers of the
                // "PrinterIsSelected" key pick up the new value.
                WillChangeValue("PrinterIsSelected");
                _printerIsSelected = value;
                DidChangeValue("PrinterIsSelected");
            }
        }

        public List<Printer> Printers
        {
            private get => _printers;
            // Each assignment builds a new data source and delegate and attaches them to
            // TableView, so it is only valid once the outlet is connected.
            set
            {
                _printers = value;
                var dataSource = new PrinterListDataSource(_printers);
                var tableDelegate = new PrinterListTableDelegate(dataSource);
                // A SelectedRow of -1 (no selection) gives false, and any real row gives true.
                tableDelegate.SelectedRowChanged += (o, selectedRow) => PrinterIsSelected = selectedRow >= 0;

                TableView.Delegate = tableDelegate;
                TableView.DataSource = dataSource;
            }
        }

        [Export("WindowTitle")]
        public string WindowTitle
        {
            get
            {
                // The translation is used as a format string, with Constants.Branding as argument
                // {0}.
                return string.Format(SessionManager.LanguageController.GetTranslation("FallbackWindowTitle"), Constants.Branding);
            }
        }

        [Export("Model")]
        public Model Model { get; set; } = new Model();
        /// <summary>
        /// Raised by exactly one of the two button handlers, which invoke it directly, so a handler
        /// must be attached before the user can click.
        /// </summary>
        public EventHandler<FallbackNotificationResult> FallBackWindowClosed;

        public WindowController(IntPtr handle) : base(handle)
        {
        }

        [Export("initWithCoder:")]
        public WindowController(NSCoder coder) : base(coder)
        {
        }

        /// <summary>
        /// Loads the "Window" nib. The table is not wired here, because outlets are connected only
        /// when the nib awakes.
        /// </summary>
        public WindowController(List<Printer> printers, string jobName) : base("Window")
        {
            _printers = printers;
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

            // Removes the column header and puts a 10-point vertical gap between rows.
            TableView.HeaderView = null;
            TableView.IntercellSpacing = new CGSize(0, 10);
            PrinterIsSelected = false;
            // Assigns through the setter rather than the field, because the setter is what wires
            // the data source and delegate.
            Printers = _printers;
            InitTask();

            // The title bar's close button cancels, as the Cancel button does
            var closeButton = Window.StandardWindowButton(NSWindowButton.CloseButton);
            // The close button now calls OnCancelButtonClicked, so the checker is also stopped and
            // Canceled is reported.
            closeButton.Target = this;
            closeButton.Action = new ObjCRuntime.Selector("OnCancelButtonClicked:");
        }

        /// <summary>
        /// Returns the main window of this controller
        /// </summary>
        public Window Window
        {
            get { return (Window) base.Window; }
        }

        private void InitTask()
        {
            _printerChecker = new PrinterCheckerAvailability(_printers, 3000, "Unavailable", "Available");
            _printerChecker.PrintersChecked += (sender, p) =>
            {
                // Check results are applied on the main thread, where AppKit views must be
                // updated.
                NSRunLoop.Main.BeginInvokeOnMainThread(delegate
                    {
                        // The selected row is read before reloading. It is re-selected only if the
                        // delegate still allows it, that is, if its printer is still active.
                        // ShouldSelectRow reloads the table once more.
                        var selectedRow = TableView.SelectedRow;
                        TableView.ReloadData();
                        if (selectedRow != -1 && TableView.Delegate.ShouldSelectRow(TableView, selectedRow))
                        {
                            TableView.SelectRow(selectedRow, false);
                        }
                    }
                );
            };
            // Check is called once before Start.
            _printerChecker.Check();
            _printerChecker.Start();
        }


        /// <summary>
        /// Set by the nib on loading, so it is null before AwakeFromNib.
        /// </summary>
        [Outlet]
        private NSTableView TableView { get; set; }

        /// <summary>
        /// Callback is called after user has clicked on cancel button.
        /// Closes the main window and triggers window closed event
        /// </summary>
        [Action("OnCancelButtonClicked:")]
        private void OnCancelButtonClicked(NSButton sender)
        {
            // The checker is stopped first, so no reload reaches the table after the window has
            // closed.
            _printerChecker.Stop();
            this.Window.Close();
            FallBackWindowClosed(this, new FallbackNotificationResult(FallbackWindowMessageResultCode.Canceled, null));
        }

        /// <summary>
        /// Callback is called after user has clicked on print button.
        /// Closes the main window and triggers window closed event
        /// </summary>
        [Action("OnPrintButtonClicked:")]
        private void OnPrintButtonClicked(NSButton sender)
        {
            _printerChecker.Stop();
            // The selection is read before Close, while the table is still alive.
            var selectedRow = TableView.SelectedRow;
            this.Window.Close();
            // For example, a selected row of 2 sends _printers[2].IpAddress with the Ok code.
            FallBackWindowClosed(this, new FallbackNotificationResult(FallbackWindowMessageResultCode.Ok, _printers[(int) selectedRow].IpAddress));
        }

        private void ReleaseDesignerOutlets()
        {
            // Disposes of the table's native wrapper and clears the outlet, so it is not used
            // afterwards.
            if (TableView != null)
            {
                TableView.Dispose();
                TableView = null;
            }
        }
    }
}
