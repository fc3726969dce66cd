/*
 * Builds the cell view for each balance row of the table, reading the row's model from the shared
 * data source by index. The cell layout depends on the model type. A credit row becomes one
 * horizontal line: the name, a run of dots, then the balance. A quota row becomes a vertical
 * stack: its name as a header, then one such line per sub-item. Whether the user may select rows
 * is fixed when the delegate is constructed.
 */
using System;
using AppKit;
using Foundation;
using FennoNo.SmartJobManager.Mac.ViewModels;

namespace FennoNo.SmartJobManager.Mac.Control
{
	public class BalanceListTableDelegate : NSTableViewDelegate
	{
		/// <summary>
		/// Filler between name and balance. Its low compression resistance, set when the line is
		/// built, makes layout shrink this field first, so the dots absorb whatever width the name
		/// and balance leave free.
		/// </summary>
		const string ManyDots = "...............................................................................................................";

		const string CellIdentifier = "ProdCell";
		readonly BalanceListDataSource _dataSource;
		readonly bool _allowSelection;

		public BalanceListTableDelegate (BalanceListDataSource datasource, bool allowSelection)
		{
			_dataSource = datasource;
			_allowSelection = allowSelection;
		}

		public override NSView GetViewForItem (NSTableView tableView, NSTableColumn tableColumn, nint row)
		{
			// The row index is cast to int to index Data. Credit rows are checked before quota
			// rows, and both derive from BalanceViewModel.
			if (_dataSource.Data [(int)row] is CreditBalanceViewModel creditBalanceViewModel) {
				return CreateBalanceView (creditBalanceViewModel, true);
			}
			if (_dataSource.Data [(int)row] is QuotaBalanceViewModel quotaBalanceViewModel) {
				return CreateQuotaBalanceView (quotaBalanceViewModel);
			}

			// Reached only when the row is neither a credit nor a quota model, for example a plain
			// BalanceViewModel.
			throw new Exception ();
		}

		/// <summary>
		/// Returning the constructor flag for every change request either allows or blocks all
		/// selection in the table.
		/// </summary>
		public override bool SelectionShouldChange (NSTableView tableView)
		{
			return _allowSelection;
		}

		/// <summary>
		/// isCredit true draws the name in bold and gives the balance no tooltip. Quota sub-items
		/// pass false, so their names are regular weight and their balances show the model's
		/// Tooltip.
		/// </summary>
		NSStackView CreateBalanceView (BalanceViewModel balanceViewModel, bool isCredit)
		{
			var stackView = new NSStackView () {
				Orientation = NSUserInterfaceLayoutOrientation.Horizontal,
				Distribution = NSStackViewDistribution.Fill,
				Spacing = 2
			};
			stackView.AddArrangedSubview (CreateNameTextField (balanceViewModel.Name, isCredit));
			var textView = CreateTextField (ManyDots);
			textView.SetContentCompressionResistancePriority (1, NSLayoutConstraintOrientation.Horizontal);
			stackView.AddArrangedSubview (textView);
			// The balance is drawn bold at 14 points, and red when IsBalancePositive is false.
			var balanceTextField = CreateBalanceTextField (balanceViewModel.Balance, !balanceViewModel.IsBalancePositive);
			if (!isCredit) {
				balanceTextField.ToolTip = balanceViewModel.Tooltip;
			}
			stackView.AddArrangedSubview (balanceTextField);
			return stackView;
		}

		NSStackView CreateQuotaBalanceView (QuotaBalanceViewModel quotaBalanceViewModel)
		{
			var stackView = new NSStackView () {
				Orientation = NSUserInterfaceLayoutOrientation.Vertical,
				Distribution = NSStackViewDistribution.Fill,
				Spacing = 2
			};
			var horizontalStackView = new NSStackView () {
				Orientation = NSUserInterfaceLayoutOrientation.Horizontal,
				Distribution = NSStackViewDistribution.Fill,
				Spacing = 2
			};
			var view = CreateNameTextField (quotaBalanceViewModel.Name, true);
			// The quota name wraps by character, and its compression resistance of 1 lets it yield
			// width rather than push the stack wider.
			view.LineBreakMode = NSLineBreakMode.CharWrapping;
			view.SetContentCompressionResistancePriority (1, NSLayoutConstraintOrientation.Horizontal);
			horizontalStackView.AddArrangedSubview (view);
			// Autoresizing-mask constraints are switched off so that the leading and trailing
			// anchors below alone decide the horizontal span.
			horizontalStackView.TranslatesAutoresizingMaskIntoConstraints = false;
			stackView.AddArrangedSubview (horizontalStackView);
			// Pinning both edges to the outer stack makes the header, and each sub-item line
			// below, fill the full width of the cell.
			horizontalStackView.LeadingAnchor.ConstraintEqualToAnchor (stackView.LeadingAnchor).Active = true;
			horizontalStackView.TrailingAnchor.ConstraintEqualToAnchor (stackView.TrailingAnchor).Active = true;
			foreach (var subItem in quotaBalanceViewModel.SubItems) {
				var subview = CreateBalanceView (subItem, false);
				subview.TranslatesAutoresizingMaskIntoConstraints = false;
				stackView.AddArrangedSubview (subview);
				subview.LeadingAnchor.ConstraintEqualToAnchor (stackView.LeadingAnchor).Active = true;
				subview.TrailingAnchor.ConstraintEqualToAnchor (stackView.TrailingAnchor).Active = true;
			}
			return stackView;
		}

		NSTextField CreateNameTextField (string stringValue, bool isBold = false)
		{
			return CreateTextField (stringValue, isBold);
		}

		NSTextField CreateBalanceTextField (string stringValue, bool isRed = false)
		{
			return CreateTextField (stringValue, true, true, isRed);
		}

		/// <summary>
		/// Produces non-editable, non-selectable, borderless labels with a clear background that
		/// clip overflowing text. Size is 14 points when isBig is set and 12 otherwise; the text is
		/// black unless isRed is set.
		/// </summary>
		NSTextField CreateTextField (string stringValue, bool isBold = false, bool isBig = false, bool isRed = false)
		{
			var view = new NSTextField () {
				Identifier = CellIdentifier,
				TextColor = isRed ? NSColor.Red : NSColor.Black,
				BackgroundColor = NSColor.Clear,
				Bordered = false,
				Selectable = false,
				Editable = false,
				LineBreakMode = NSLineBreakMode.Clipping,

				StringValue = stringValue
			};

			int textSize = isBig ? 14 : 12;
			if (isBold) {
				view.Font = NSFont.BoldSystemFontOfSize (textSize);
			} else {
				view.Font = NSFont.SystemFontOfSize (textSize);
			}

			return view;
		}
	}
}
