/*
 * Supplies the rows and cell views for the fallback dialog's printer table. The data source keeps
 * a list copy of the printers and reports its count as the number of rows. The delegate reads rows
 * by index from that same list, so it must be given the same data source instance that the table
 * uses. The "ActiveColumn" column shows a green or grey status dot. Every other column shows a
 * vertical stack with the printer name above its location and IP. Only active printers can be
 * selected, and each selection change is passed on as the table's row index through
 * SelectedRowChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AppKit;
using CoreGraphics;
using Foundation;
using VELRENIA.Common.Fallback;

namespace FennoNo.SmartJobManager.Mac.Fallback.LastUsedPrinters
{
    public class PrinterListTableDelegate : NSTableViewDelegate
    {
        private const string PrinterDescriptionCellIdentifier = "CellIdentifier";
        private const string ActiveCellIdentifier = "ActiveCell";

        private readonly PrinterListDataSource _dataSource;
        /// <summary>
        /// Receives the table's SelectedRow, which is -1 when the selection is cleared;
        /// WindowController maps this value to PrinterIsSelected.
        /// </summary>
        public EventHandler<int> SelectedRowChanged;

        public PrinterListTableDelegate(PrinterListDataSource dataSource)
        {
            _dataSource = dataSource;
        }

        public override void SelectionDidChange(NSNotification notification)
        {
            // With no subscriber, the notification is ignored.
            if (SelectedRowChanged == null)
            {
                return;
            }

            var tableView = (NSTableView) notification.Object;
            SelectedRowChanged(this, (int) tableView.SelectedRow);
        }

        public override bool ShouldSelectRow(NSTableView tableView, nint row)
        {
            // Reloads the views each time the table asks about a row, then allows the selection
            // only if that row's printer is active. A row index beyond Data throws.
            tableView.ReloadData();
            return _dataSource.Data[(int) row].IsActive;
        }

        public override NSView GetViewForItem(NSTableView tableView, NSTableColumn tableColumn, nint row)
        {
            // Reset on each cell request, so clicks select rows rather than columns.
            tableView.AllowsColumnSelection = false;

            // Any column identifier other than "ActiveColumn" falls through to the description
            // cell.
            if (tableColumn.Identifier == "ActiveColumn")
            {
                return UpdateActiveColumn(tableView, row);
            }

            return UpdatePrinterDescriptionCell(tableView, row);
        }

        private NSView UpdateActiveColumn(NSTableView tableView, nint row)
        {
            // MakeView returns a reusable view for this identifier, or null if there is none; in
            // that case a plain NSTableCellView is created.
            var active = tableView.MakeView("PrinterStatusView", this);
            if (active == null)
            {
                active = new NSTableCellView();
            }

            if (_dataSource.Data[(int) row].IsActive)
            {
                // The layer is replaced on every call, so a reused view always shows the row's
                // current state: green (102, 230, 0) when active and grey (180, 180, 180) when
                // not. The rect is a 10x10 circle at offset (15, 15).
                active.Layer = GraphicUtils.CircleCAShapeLayer(new CGRect(15, 15, 10, 10), 102, 230, 0, 100);
            }
            else
            {
                active.Layer = GraphicUtils.CircleCAShapeLayer(new CGRect(15, 15, 10, 10), 180, 180, 180, 100);
            }

            return active;
        }

        private NSView UpdatePrinterDescriptionCell(NSTableView tableView, nint row)
        {
            var printer = _dataSource.Data[(int) row];

            // The cast throws if a view registered under this identifier is not an NSStackView.
            var stackView = (NSStackView) tableView.MakeView("PrinterDescriptionStackView", this);

            NSTextField name;
            NSTextField network;
            if (stackView == null)
            {
                stackView = new NSStackView
                {
                    Orientation = NSUserInterfaceLayoutOrientation.Vertical,
                    Alignment = (NSLayoutAttribute) 31
                };

                NSColor color;
                // The colour is chosen only when the stack is first built. It is white in dark
                // appearance or when this row is currently selected, and black otherwise. A reused
                // stack keeps the colours it was built with.
                if (NSAppearance.CurrentAppearance.Name == NSAppearance.NameDarkAqua || tableView.SelectedRow == row)
                {
                    color = NSColor.White;
                }
                else
                {
                    color = NSColor.Black;
                }

                name = new NSTextField
                {
                    Identifier = PrinterDescriptionCellIdentifier,
                    BackgroundColor = NSColor.Clear,
                    Bordered = false,
                    Selectable = true,
                    Editable = false,
                    LineBreakMode = NSLineBreakMode.TruncatingTail,
                    TextColor = printer.IsActive ? color : NSColor.LightGray
                };

                network = new NSTextField
                {
                    Identifier = PrinterDescriptionCellIdentifier,
                    BackgroundColor = NSColor.Clear,
                    Bordered = false,
                    Selectable = true,
                    Editable = false,
                    LineBreakMode = NSLineBreakMode.TruncatingTail,
                    TextColor = NSColor.LightGray
                };

                stackView.AddArrangedSubview(name);
                stackView.AddArrangedSubview(network);
            }
            else
            {
                // On reuse, this depends on the stack's first two subviews being the name and
                // network fields, in the order they were added above.
                name = (NSTextField) stackView.Subviews[0];
                network = (NSTextField) stackView.Subviews[1];
            }

            name.StringValue = printer.Name; 
            // The second line is the location and the IP joined by a tab character.
            network.StringValue = printer.Location + "\t" + printer.IpAddress;
            return stackView;
        }
    }

    public class PrinterListDataSource : NSTableViewDataSource
    {
        /// <summary>
        /// Row i of the table is Data[i]. Both the delegate and GetRowCount read this list.
        /// </summary>
        public List<Printer> Data { get; }

        public PrinterListDataSource(IEnumerable<Printer> printers)
        {
            // The sequence is copied once into a list, so later changes to the source do not
            // change the rows. An empty sequence gives a table with no rows.
            Data = printers.ToList();
        }

        public override nint GetRowCount(NSTableView tableView)
        {
            return Data.Count;
        }
    }
}
