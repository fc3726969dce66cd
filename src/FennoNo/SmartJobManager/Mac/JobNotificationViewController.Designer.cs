using AppKit;
using Foundation;
using System.CodeDom.Compiler;

namespace FennoNo.SmartJobManager.Mac
{
    [Register("JobNotificationViewController")]
    partial class JobNotificationViewController
    {
        [Outlet]
		AppKit.NSScrollView AccountsScroll { get; set; }

		[Outlet]
		AppKit.NSTableView AccountTable { get; set; }

		[Outlet]
		AppKit.NSButton ApplyToAll { get; set; }

		[Outlet]
		AppKit.NSTextField ApplyToAllText { get; set; }

		[Outlet]
		AppKit.NSButton CodeOrNameRadio { get; set; }

		[Outlet]
		AppKit.NSButton CodeRadio { get; set; }

		[Outlet]
		AppKit.NSButton ContainsRadio { get; set; }

		[Outlet]
		AppKit.NSStackView JobInfoStackView { get; set; }

		[Outlet]
		AppKit.NSButton NameRadio { get; set; }

		[Outlet]
		AppKit.NSButton NextButton { get; set; }

		[Outlet]
		AppKit.NSButton PrintButton { get; set; }

		[Outlet]
		AppKit.NSScrollView ProjectsScroll { get; set; }

		[Outlet]
		AppKit.NSTableView ProjectTable { get; set; }

		[Outlet]
		AppKit.NSButton StartsWithRadio { get; set; }
        
        void ReleaseDesignerOutlets()
        {
            if (AccountTable != null) {
                AccountTable.Dispose ();
                AccountTable = null;
            }

            if (ApplyToAll != null) {
                ApplyToAll.Dispose ();
                ApplyToAll = null;
            }

            if (ApplyToAllText != null) {
                ApplyToAllText.Dispose ();
                ApplyToAllText = null;
            }

            if (CodeOrNameRadio != null) {
                CodeOrNameRadio.Dispose ();
                CodeOrNameRadio = null;
            }

            if (CodeRadio != null) {
                CodeRadio.Dispose ();
                CodeRadio = null;
            }

            if (ContainsRadio != null) {
                ContainsRadio.Dispose ();
                ContainsRadio = null;
            }

            if (JobInfoStackView != null) {
                JobInfoStackView.Dispose ();
                JobInfoStackView = null;
            }

            if (NameRadio != null) {
                NameRadio.Dispose ();
                NameRadio = null;
            }

            if (NextButton != null) {
                NextButton.Dispose ();
                NextButton = null;
            }

            if (PrintButton != null) {
                PrintButton.Dispose ();
                PrintButton = null;
            }

            if (ProjectTable != null) {
                ProjectTable.Dispose ();
                ProjectTable = null;
            }

            if (StartsWithRadio != null) {
                StartsWithRadio.Dispose ();
                StartsWithRadio = null;
            }

            if (AccountsScroll != null) {
                AccountsScroll.Dispose ();
                AccountsScroll = null;
            }

            if (ProjectsScroll != null) {
                ProjectsScroll.Dispose ();
                ProjectsScroll = null;
            }
        }
    }
}
