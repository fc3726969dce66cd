using System;

using AppKit;
using CoreGraphics;
using Foundation;

using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Mac.UiControls;

namespace FennoNo.SmartJobManager.Mac.Control
{
	/// <summary>
	/// Delegate for management of users table.
	/// </summary>
	public class UserListTableDelegate : ListTableDelegate<UserBasicInfo>
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="UserListTableDelegate"/> class.
		/// </summary>
		/// <param name="datasource">Data source</param>
		public UserListTableDelegate(UserListDataSource datasource) : base(datasource)
		{

		}

		/// <summary>
		/// Get cell view for row
		/// </summary>
		/// <param name="tableView"><see cref="NSTableView"/> that is requestiong the view for the table</param>
		/// <param name="tableColumn"><see cref="NSTableColumn"/> that is requestiong the view for the table</param>
		/// <param name="row">row</param>
		/// <returns>NSView for the table cell</returns>
		public override NSView GetViewForItem(NSTableView tableView, NSTableColumn tableColumn, nint row)
		{
			base.GetViewForItem(tableView, tableColumn, row);

			var cell = tableView.MakeView(CellIdentifier, this) as NSTextField;
			if (cell == null)
			{
				cell = new NSTextField
				{
					Identifier = CellIdentifier,
					BackgroundColor = NSColor.Clear,
					Bordered = false,
					Selectable = false,
					Editable = false,
					LineBreakMode = NSLineBreakMode.TruncatingTail,
				};
			}

			switch (GetColumns(tableView).IndexOf(tableColumn))
			{
				case 0:
					cell.StringValue = DataSource.Data[(int)row].Fullname;
					break;
				case 1:
					cell.StringValue = DataSource.Data[(int)row].Username;
					break;
			}

			return cell;
		}
	}
}
