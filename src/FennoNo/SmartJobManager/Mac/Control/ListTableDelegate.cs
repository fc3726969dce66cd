using System;
using AppKit;
using CoreGraphics;
using Foundation;
using System.Collections.Generic;
using System.Linq;

namespace FennoNo.SmartJobManager.Mac.Control
{
	/// <summary>
	/// Delegate for management of table with table with objects to be assigned.
	/// </summary>
	public abstract class ListTableDelegate<T> : NSTableViewDelegate
	{
		/// <summary>
		/// Identifier of a cell
		/// </summary>
		protected const string CellIdentifier = "ProdCell";
		protected readonly ListDataSource<T> DataSource;

		protected List<NSTableColumn> ColumnList { get; set; }

		protected NSTableView view;

		/// <summary>
		/// The selected index of the table has changed
		/// </summary>
		public event EventHandler<nint> SelectedIndexChanged;
		public event EventHandler TableReloaded;

		/// <summary>
		/// Initializes a new instance of the <see cref="ListTableDelegate"/> class.
		/// </summary>
		/// <param name="datasource">Data source</param>
		public ListTableDelegate(ListDataSource<T> datasource)
		{
			DataSource = datasource;
			DataSource.OnRequestReload += DataSource_OnRequestReload;
		}

		protected virtual List<NSTableColumn> GetColumns(NSTableView tableView)
		{
			if (ColumnList == null)
			{
				ColumnList = tableView.TableColumns().ToList();
			}
			return ColumnList;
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
			if (view == null)
			{
				view = tableView;
			}

			return null;
		}

		/// <summary>
		/// The selection of the table view changed
		/// </summary>
		/// <param name="notification"><see cref="NSNotification"/> containing the NSTableView</param>
		public override void SelectionDidChange(NSNotification notification)
		{
			SelectedIndexChanged?.Invoke(this, (notification.Object as NSTableView).SelectedRow);
		}

		//Used to load data when requested
		protected virtual void DataSource_OnRequestReload(object sender, List<T> e)
		{
			DataSource.Data = e ?? new List<T>();
			//Reload table on main thread
			InvokeOnMainThread(() =>
			{
				if (view != null)
				{
					view.ReloadData();
					TableReloaded?.Invoke(this, null);
				}
			});
		}
	}
}
