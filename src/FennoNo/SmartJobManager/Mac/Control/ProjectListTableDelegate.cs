using System;
using FennoNo.SmartJobManager.Library.ApiModels;
using AppKit;
using System.Collections.Generic;
using FennoNo.SmartJobManager.Mac.UiControls;
using FennoNo.SmartJobManager.Library.ApiCaller;
using Foundation;
using CoreGraphics;

namespace FennoNo.SmartJobManager.Mac.Control
{
	/// <summary>
	/// Delegate for management of projects table.
	/// </summary>
	public class ProjectListTableDelegate : ListTableDelegate<Project>
	{
		private readonly List<NSStateListeningButton> favouriteButtons = new List<NSStateListeningButton>();

		/// <summary>
		/// Initializes a new instance of the <see cref="ProjectListTableDelegate"/> class.
		/// </summary>
		/// <param name="datasource">Data source</param>
		public ProjectListTableDelegate(ProjectListDataSource datasource) : base(datasource)
		{

		}

		/// <summary>
		/// Resets the favourite collection of buttons in cell and removes the handlers from ui elements
		/// </summary>
		public void ResetFavouriteCollection()
		{
			favouriteButtons.ForEach(x =>
			{
				PrepareButtonForCleanup(x);
				x.Dispose();
			});
			favouriteButtons.Clear();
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

			var cell = new NSTextField
			{
				Identifier = CellIdentifier,
				BackgroundColor = NSColor.Clear,
				Bordered = false,
				Selectable = false,
				Editable = false,
			};

			switch (GetColumns(tableView).IndexOf(tableColumn))
			{
				case 0:
					if (!DataSource.Data[(int)row].IsStarVisible)
					{
						cell.Subviews = new NSView[0];
					}
					else
					{
						var favBox = new NSStateListeningButton(new CoreGraphics.CGRect(20, 0, 15, 15));

						favBox.SetButtonType(NSButtonType.Switch);
						favBox.State = DataSource.Data[(int)row].Favorite ? NSCellStateValue.On : NSCellStateValue.Off;
						favBox.Tag = row;
						favBox.Activated += FavBox_Activated;
						tableView.AddObserver(favBox, new NSString("Enabled"), 0, new IntPtr());
						favouriteButtons.Add(favBox);
						cell.AddSubview(favBox);
					}
					break;
				case 1:
					cell.StringValue = DataSource.Data[(int)row].Name;
					break;
			}

			return cell;
		}

		/// <summary>
		/// Handles the favourite box selection changed
		/// </summary>
		/// <param name="sender">Sender.</param>
		/// <param name="e">Event args.</param>
		private void FavBox_Activated(object sender, EventArgs e)
		{
			var favBox = sender as NSButton;
			ApiCallerAccessor.Caller.UpdateProject(
				DataSource.Data[(int)favBox.Tag].Id,
				favBox.State == NSCellStateValue.On
			);
		}

		/// <summary>
		/// Just to make a complete pair with constructor for proper eventhandlers removal.
		/// </summary>
		/// <param name="disposing"></param>
		protected override void Dispose(bool disposing)
		{
			ResetFavouriteCollection();
			base.Dispose(disposing);
		}

		/// <summary>
		/// Removes the handlers from ui elements
		/// </summary>
		/// <param name="button">Button.</param>

		private void PrepareButtonForCleanup(NSStateListeningButton button)
		{
			button.Activated -= FavBox_Activated;
			view.RemoveObserver(button, new NSString("Enabled"));
		}
	}
}
