/*
 * Supplies the row views and selection rules for the account table, reading each row's account
 * from the AccountListDataSource Data list by row index. Rows whose account has reached its limit
 * are drawn disabled and cannot be selected. The constructor flag can refuse all selection
 * changes, and changes that do happen are reported as the selected row index.
 */
using System;
using AppKit;
using Foundation;
using FennoNo.SmartJobManager.Library.ApiModels;

namespace FennoNo.SmartJobManager.Mac.Control
{
	/// <summary>
	/// Account list table delegate.
	/// </summary>
	public class AccountListTableDelegate : NSTableViewDelegate
	{
		private const string CellIdentifier = "ProdCell";
		private readonly AccountListDataSource _dataSource;
		private readonly bool _allowSelection;

		public event EventHandler<nint> SelectedIndexChanged;

		/// <summary>
		/// Initializes a new instance of the <see cref="T:FennoNo.SmartJobManager.Mac.Control.AccountListTableDelegate"/> class.
		/// </summary>
		/// <param name="datasource">Datasource.</param>
		/// <param name="allowSelection">If set to <c>true</c> allow selection.</param>
		public AccountListTableDelegate(AccountListDataSource datasource, bool allowSelection)
		{
			_dataSource = datasource;
			_allowSelection = allowSelection;
		}

		/// <param name="tableView">Table view.</param>
		/// <param name="tableColumn">Table column.</param>
		/// <param name="row">Row.</param>
		public override NSView GetViewForItem(NSTableView tableView, NSTableColumn tableColumn, nint row)
		{
			// Reuses a cell registered under CellIdentifier when the table has one; otherwise it
			// builds a stack view holding a single label, which is why the reuse branch can take
			// the first subview as that label.
			var cell = tableView.MakeView(CellIdentifier, this) as NSStackView;
			NSTextField label;
			if (cell == null)
			{
				cell = new NSStackView();

				label = new NSTextField
				{
					Identifier = CellIdentifier,
					BackgroundColor = NSColor.Clear,
					Bordered = false,
					Selectable = false,
					Editable = false,
					LineBreakMode = NSLineBreakMode.TruncatingTail,
				};
				cell.AddArrangedSubview(label);
			}
			else
			{
				label = cell.Subviews[0] as NSTextField;
			}

			// A reached limit greys out the text; ShouldSelectRow uses the same flag to block
			// selecting that row.
			label.Enabled = !_dataSource.Data[(int)row].IsLimitReached;
			label.StringValue = _dataSource.Data[(int)row].Text;
			// Only enabled rows get their full text as a tooltip, which helps when the tail is
			// truncated.
			if (label.Enabled)
			{
				label.ToolTip = label.StringValue;
			}

			return cell;
		}

		/// <param name="notification">Notification.</param>
		public override void SelectionDidChange(NSNotification notification)
		{
			// AppKit reports a SelectedRow of -1 when no row is selected, so handlers must allow
			// for it.
			SelectedIndexChanged?.Invoke(this, (notification.Object as NSTableView).SelectedRow);
		}

		/// <param name="tableView">Table view.</param>
		public override bool SelectionShouldChange(NSTableView tableView)
		{
			// With allowSelection false, every attempt to change the selection is refused.
			return _allowSelection;
		}

		/// <param name="tableView">Table view.</param>
		/// <param name="row">Row.</param>
		public override bool ShouldSelectRow(NSTableView tableView, nint row)
		{
			return !_dataSource.Data[(int)row].IsLimitReached;

		}
	}
}
