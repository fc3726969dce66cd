// Stand-in for the macOS AppKit binding's views and controls: each keeps its state in plain properties, raises its
// events from PerformClick, and tables and collection views ask their data source and delegate when reloaded.
using System;
using System.Collections.Generic;
using System.Linq;
using CoreAnimation;
using CoreGraphics;
using Foundation;

namespace AppKit
{
	/// <summary>
	/// Views and controls keep their state in plain properties and do no drawing. PerformClick
	/// raises a control's events and sends its action, and bindings hear of values that are typed
	/// or chosen. A table builds its row views in ReloadData, which also runs whenever its data
	/// source or delegate is set. A collection view fills its items only when ReloadData is called.
	/// </summary>
	public enum NSLayoutConstraintOrientation { Horizontal, Vertical }
	public enum NSUserInterfaceLayoutOrientation { Horizontal, Vertical }
	public enum NSStackViewDistribution { GravityAreas = -1, Fill, FillEqually, FillProportionally, EqualSpacing, EqualCentering }
	public enum NSStackViewGravity { Top = 1, Leading = 1, Center = 2, Bottom = 3, Trailing = 3 }
	public enum NSLineBreakMode { ByWordWrapping, CharWrapping, Clipping, TruncatingHead, TruncatingTail, TruncatingMiddle }
	public enum NSUnderlineStyle { None = 0, Single = 1, Thick = 2, Double = 9 }
	public enum NSCellStateValue { Mixed = -1, Off = 0, On = 1 }
	public enum NSButtonType { MomentaryLightButton, PushOnPushOff, Toggle, Switch, Radio, MomentaryChange, OnOff, MomentaryPushIn }
	public enum NSBezelStyle { Rounded = 1, RegularSquare, Disclosure = 5, ShadowlessSquare, Circular, TexturedSquare, HelpButton, SmallSquare, TexturedRounded, RoundRect, Recessed, RoundedDisclosure, Inline }
	public enum NSLayoutAttribute { NoAttribute, Left, Right, Top, Bottom, Leading, Trailing, Width, Height, CenterX, CenterY }
	public enum NSBezierPathElement { MoveTo, LineTo, CurveTo, ClosePath }

	public class NSLayoutConstraint : NSObject
	{
		public NSObject FirstItem { get; set; }
		public NSObject SecondItem { get; set; }
		public bool Active { get; set; }
		public double Constant { get; set; }
	}

	public class NSLayoutAnchor : NSObject
	{
		/// <summary>
		/// The constraint comes back with FirstItem and SecondItem unset in this stub, whereas
		/// AppKit sets both items from the two anchors.
		/// </summary>
		public NSLayoutConstraint ConstraintEqualToAnchor(NSLayoutAnchor anchor) => new NSLayoutConstraint();
		public NSLayoutConstraint ConstraintEqualToAnchor(NSLayoutAnchor anchor, double constant) => new NSLayoutConstraint { Constant = constant };
		public NSLayoutConstraint ConstraintEqualToConstant(double c) => new NSLayoutConstraint { Constant = c };
	}

	public class NSGestureRecognizer : NSObject { }

	public class NSClickGestureRecognizer : NSGestureRecognizer
	{
		readonly Action<NSClickGestureRecognizer> action;
		public NSClickGestureRecognizer(Action<NSClickGestureRecognizer> action) { this.action = action; }
		public NSClickGestureRecognizer(Action action) { this.action = _ => action(); }
		public void Click() => action?.Invoke(this);
	}

	public class NSView : NSResponder
	{
		readonly List<NSView> subviews = new List<NSView>();
		readonly List<NSGestureRecognizer> gestureRecognizers = new List<NSGestureRecognizer>();
		bool hidden;

		public NSView() { }
		public NSView(IntPtr handle) : base(handle) { }
		protected NSView(NSObjectFlag t) : base(t) { }
		public NSView(NSCoder coder) : base(coder) { }
		public NSView(CGRect frameRect) { Frame = frameRect; }

		/// <summary>
		/// In this stub a view made with the parameterless constructor starts 320 by 240, whereas
		/// AppKit's starts with a zero rectangle.
		/// </summary>
		public CGRect Frame { get; set; } = new CGRect(0, 0, 320, 240);
		public CGRect Bounds { get; set; } = new CGRect(0, 0, 320, 240);
		public bool Hidden { get => hidden; set { WillChangeValue("hidden"); hidden = value; DidChangeValue("hidden"); } }
		public string Identifier { get; set; }
		public string ToolTip { get; set; }
		public CALayer Layer { get; set; }
		public bool WantsLayer { get; set; }
		public NSView Superview { get; private set; }
		public NSWindow Window { get; set; }
		public NSAppearance Appearance { get; set; }
		public bool TranslatesAutoresizingMaskIntoConstraints { get; set; }
		public bool NeedsDisplay { get; set; }
		public double AlphaValue { get; set; } = 1;
		public NSLayoutAnchor LeadingAnchor { get; } = new NSLayoutAnchor();
		public NSLayoutAnchor TrailingAnchor { get; } = new NSLayoutAnchor();
		public NSLayoutAnchor TopAnchor { get; } = new NSLayoutAnchor();
		public NSLayoutAnchor BottomAnchor { get; } = new NSLayoutAnchor();
		public NSLayoutAnchor WidthAnchor { get; } = new NSLayoutAnchor();
		public NSLayoutAnchor HeightAnchor { get; } = new NSLayoutAnchor();
		public NSLayoutAnchor CenterXAnchor { get; } = new NSLayoutAnchor();
		public NSLayoutAnchor CenterYAnchor { get; } = new NSLayoutAnchor();
		public NSGestureRecognizer[] GestureRecognizers => gestureRecognizers.ToArray();

		public NSView[] Subviews
		{
			get => subviews.ToArray();
			// Views that this setter drops keep their Superview in this stub, whereas AppKit
			// removes them from the view.
			set
			{
				subviews.Clear();
				foreach (var v in value)
					AddSubview(v);
			}
		}

		/// <summary>
		/// A view that already sits in another superview stays in that superview's list too in this
		/// stub, whereas AppKit first removes it from its old superview.
		/// </summary>
		public virtual void AddSubview(NSView aView)
		{
			aView.Superview = this;
			subviews.Add(aView);
		}

		public void RemoveFromSuperview()
		{
			Superview?.subviews.Remove(this);
			Superview = null;
		}

		public void AddGestureRecognizer(NSGestureRecognizer gestureRecognizer) => gestureRecognizers.Add(gestureRecognizer);
		public void SetContentCompressionResistancePriority(float priority, NSLayoutConstraintOrientation orientation) { }
		public void SetContentHuggingPriorityForOrientation(float priority, NSLayoutConstraintOrientation orientation) { }
		public void SetFrameSize(CGSize newSize) => Frame = new CGRect(Frame.Location, newSize);
		public virtual void ViewDidMoveToWindow() { }
		public virtual void ViewWillDraw() { }
		public virtual void DrawRect(CGRect dirtyRect) { }
		public virtual void UpdateLayer() { }
		public virtual void Layout() { }
		/// <summary>
		/// This stub gives the frame size, whereas a plain AppKit view reports no intrinsic metric
		/// in either dimension.
		/// </summary>
		public virtual CGSize IntrinsicContentSize => Frame.Size;
		/// <summary>
		/// This is always an empty array in this stub, unlike AppKit, which lists the constraints
		/// added to the view.
		/// </summary>
		public NSLayoutConstraint[] Constraints { get; } = new NSLayoutConstraint[0];
		public NSObject AccessibilityParent => (NSObject)Superview ?? Window;
		/// <summary>Nothing animates: changes through the animator apply at once.</summary>
		public NSObject Animator => this;
		public virtual void InvalidateIntrinsicContentSize() { }

		/// <summary>The text a user reads in this view and the views inside it.</summary>
		public virtual string Text => string.Join(" ", subviews.Where(v => !v.Hidden).Select(v => v.Text).Where(t => !string.IsNullOrEmpty(t)));
	}

	public class NSControl : NSView
	{
		string stringValue = "";
		bool enabled = true;

		public NSControl() { }
		public NSControl(IntPtr handle) : base(handle) { }
		protected NSControl(NSObjectFlag t) : base(t) { }
		public NSControl(NSCoder coder) : base(coder) { }
		public NSControl(CGRect frameRect) : base(frameRect) { }

		public event EventHandler Activated;

		public virtual string StringValue { get => stringValue; set => stringValue = value ?? ""; }
		public NSAttributedString AttributedStringValue { get => new NSAttributedString(StringValue); set => StringValue = value?.Value; }
		public int IntValue { get => int.TryParse(StringValue, out var i) ? i : 0; set => StringValue = value.ToString(); }
		public double DoubleValue { get => double.TryParse(StringValue, out var d) ? d : 0; set => StringValue = value.ToString(); }
		public bool Enabled { get => enabled; set { WillChangeValue("Enabled"); enabled = value; DidChangeValue("Enabled"); } }
		public NSFont Font { get; set; }
		public NSFormatter Formatter { get; set; }
		public NSObject Target { get; set; }
		public ObjCRuntime.Selector Action { get; set; }
		public nint Tag { get; set; }
		public NSLineBreakMode LineBreakMode { get; set; }

		public override string Text => StringValue;

		/// <summary>Raises Activated and sends the control's action, as a click does.</summary>
		public virtual void PerformClick(NSObject sender)
		{
			if (!Enabled)
				return;
			Activated?.Invoke(this, EventArgs.Empty);
			if (Action != null)
				NSApplication.SharedApplication.SendAction(Action, Target, this);
			foreach (var recognizer in GestureRecognizers.OfType<NSClickGestureRecognizer>())
				recognizer.Click();
		}
	}

	public class NSButton : NSControl
	{
		NSCellStateValue state;
		NSButtonType buttonType = NSButtonType.MomentaryPushIn;
		Action action;

		public NSButton() { }
		public NSButton(IntPtr handle) : base(handle) { }
		protected NSButton(NSObjectFlag t) : base(t) { }
		public NSButton(NSCoder coder) : base(coder) { }
		public NSButton(CGRect frameRect) : base(frameRect) { }

		public string Title { get => StringValue; set => StringValue = value; }
		public NSImage Image { get; set; }
		public string KeyEquivalent { get; set; }
		public NSBezelStyle BezelStyle { get; set; }
		public bool Bordered { get; set; } = true;
		public bool Transparent { get; set; }
		public NSAttributedString AttributedTitle { get; set; }
		public NSCellStateValue State { get => state; set { WillChangeValue("state"); state = value; stateSet = true; DidChangeValue("state"); } }
		bool stateSet; // a button whose state the code sets is a check box in its nib
		public override string Text => stateSet || buttonType == NSButtonType.Switch || buttonType == NSButtonType.Radio || buttonType == NSButtonType.PushOnPushOff
			? $"[{(State == NSCellStateValue.On ? "x" : " ")}] {Title}" : Title;

		public void SetButtonType(NSButtonType aType) => buttonType = aType;
		internal NSButtonType ButtonType => buttonType;

		public static NSButton CreateButton(string title, Action action) => new NSButton { Title = title, action = action };
		public static NSButton CreateCheckbox(string title, Action action) => new NSButton { Title = title, action = action, buttonType = NSButtonType.Switch };
		public static NSButton CreateRadioButton(string title, Action action) => new NSButton { Title = title, action = action, buttonType = NSButtonType.Radio };

		/// <summary>A switch, radio or on/off button changes its state first.</summary>
		public override void PerformClick(NSObject sender)
		{
			if (!Enabled)
				return;
			if (buttonType == NSButtonType.Switch || buttonType == NSButtonType.PushOnPushOff || buttonType == NSButtonType.OnOff || buttonType == NSButtonType.Toggle)
				State = State == NSCellStateValue.On ? NSCellStateValue.Off : NSCellStateValue.On;
			else if (buttonType == NSButtonType.Radio)
			{
				State = NSCellStateValue.On;
				// the radios of one superview that send the same action are one group
				foreach (var other in Superview?.Subviews.OfType<NSButton>().Where(b => b != this && b.buttonType == NSButtonType.Radio && Action != null && b.Action?.Name == Action.Name) ?? new NSButton[0])
					other.State = NSCellStateValue.Off;
			}
			base.PerformClick(sender);
			action?.Invoke();
		}
	}

	public class NSTextField : NSControl
	{
		public NSTextField() { }
		public NSTextField(IntPtr handle) : base(handle) { }
		protected NSTextField(NSObjectFlag t) : base(t) { }
		public NSTextField(NSCoder coder) : base(coder) { }
		public NSTextField(CGRect frameRect) : base(frameRect) { }

		public event EventHandler Changed;
		public event EventHandler EditingEnded;

		public bool Editable { get; set; } = true;
		public bool Selectable { get; set; } = true;
		public bool Bordered { get; set; } = true;
		public bool Bezeled { get; set; }
		public bool DrawsBackground { get; set; }
		public NSColor BackgroundColor { get; set; }
		public NSColor TextColor { get; set; }
		public string PlaceholderString { get; set; }
		public NSObject Delegate { get; set; }
		public nint MaximumNumberOfLines { get; set; }

		public static NSTextField CreateLabel(string stringValue) => new NSTextField { StringValue = stringValue, Editable = false, Bordered = false };

		/// <summary>What typing and Enter do: the text changes, the "value" binding and Changed hear of it, then the
		/// field sends its action.</summary>
		public virtual void Type(string text)
		{
			// the field's formatter judges what is typed, and may change it
			if (Formatter != null && !Formatter.IsPartialStringValid(text, out var newText, out _))
				text = newText ?? StringValue;
			StringValue = text;
			UpdateBinding("value", new NSString(text));
			Changed?.Invoke(this, EventArgs.Empty);
			EditingEnded?.Invoke(this, EventArgs.Empty);
			PerformClick(this);
		}
	}

	public class NSSecureTextField : NSTextField
	{
		public NSSecureTextField() { }
		public NSSecureTextField(IntPtr handle) : base(handle) { }
		public NSSecureTextField(NSCoder coder) : base(coder) { }
		public override string Text => new string('•', StringValue.Length);
	}

	public class NSSearchField : NSTextField
	{
		public NSSearchField() { }
		public NSSearchField(IntPtr handle) : base(handle) { }
		public NSSearchField(NSCoder coder) : base(coder) { }

		public event EventHandler SearchingStarted;
		public event EventHandler SearchingEnded;
	}

	public class NSComboBox : NSTextField
	{
		readonly List<NSObject> items = new List<NSObject>();
		nint selectedIndex = -1;

		public NSComboBox() { }
		public NSComboBox(IntPtr handle) : base(handle) { }
		public NSComboBox(NSCoder coder) : base(coder) { }

		public event EventHandler SelectionChanged;

		public nint Count => items.Count;
		public nint SelectedIndex => selectedIndex;
		public NSObject SelectedValue => selectedIndex >= 0 && selectedIndex < items.Count ? items[(int)selectedIndex] : null;

		public void Add(NSObject value) => items.Add(value);
		public void Add(NSObject[] values) => items.AddRange(values);
		public void RemoveAll() => items.Clear();
		public NSObject GetItemObject(nint index) => items[(int)index];

		public void SelectItem(nint index)
		{
			selectedIndex = index;
			StringValue = SelectedValue?.ToString() ?? "";
			SelectionChanged?.Invoke(this, EventArgs.Empty);
		}

		public override string Text => $"{(items.Count == 0 && selectedIndex >= 0 ? "#" + selectedIndex : StringValue)} [{string.Join("|", items)}]";
	}

	public class NSMenu : NSObject
	{
		public List<NSMenuItem> Items { get; } = new List<NSMenuItem>();
	}

	public class NSMenuItem : NSObject
	{
		public NSMenuItem() { }
		public NSMenuItem(string title) { Title = title; }
		public NSMenuItem(IntPtr handle) : base(handle) { }
		public NSMenuItem(NSCoder coder) : base(coder) { }
		public string Title { get; set; }
		public bool Hidden { get; set; }
		public bool Enabled { get; set; } = true;
		public nint Tag { get; set; }
		public NSCellStateValue State { get; set; }
		public NSMenu Submenu { get; set; }
		public NSObject Target { get; set; }
		public ObjCRuntime.Selector Action { get; set; }
		public override string ToString() => Title;
	}

	public class NSPopUpButton : NSButton
	{
		public NSPopUpButton() { }
		public NSPopUpButton(IntPtr handle) : base(handle) { }
		public NSPopUpButton(NSCoder coder) : base(coder) { }

		public NSMenu Menu { get; set; } = new NSMenu();
		public nint IndexOfSelectedItem { get; private set; } = -1;
		public NSMenuItem SelectedItem => IndexOfSelectedItem >= 0 && IndexOfSelectedItem < Menu.Items.Count ? Menu.Items[(int)IndexOfSelectedItem] : null;
		public nint ItemCount => Menu.Items.Count;
		public string TitleOfSelectedItem => SelectedItem?.Title;

		public void AddItem(string title) => Menu.Items.Add(new NSMenuItem(title));
		public void AddItems(string[] titles) => Array.ForEach(titles, AddItem);
		public void RemoveAllItems() => Menu.Items.Clear();
		public NSMenuItem ItemAtIndex(nint index) => Menu.Items[(int)index];

		public void SelectItem(nint index)
		{
			IndexOfSelectedItem = index;
			StringValue = SelectedItem?.Title ?? "";
		}

		public void SelectItem(NSMenuItem item) => SelectItem(Menu.Items.IndexOf(item));

		/// <summary>Choosing an item: the "selectedIndex" binding hears of it, then the action is sent.</summary>
		public override void PerformClick(NSObject sender)
		{
			if (!Enabled)
				return;
			UpdateBinding("selectedIndex", new NSNumber((int)IndexOfSelectedItem));
			base.PerformClick(sender);
		}

		public bool SelectItemWithTag(nint tag)
		{
			var item = Menu.Items.FirstOrDefault(i => i.Tag == tag);
			SelectItem(item);
			return item != null;
		}
	}

	public class NSImageView : NSControl
	{
		public NSImage Image { get; set; }
	}

	public class NSProgressIndicator : NSView
	{
		public NSProgressIndicator() { }
		public NSProgressIndicator(IntPtr handle) : base(handle) { }
		public NSProgressIndicator(NSCoder coder) : base(coder) { }
		public bool Animating { get; private set; }
		public void StartAnimation(NSObject sender) => Animating = true;
		public void StopAnimation(NSObject sender) => Animating = false;
	}

	public class NSBox : NSView { }

	public class NSScrollView : NSView
	{
		public NSScrollView() { }
		public NSScrollView(IntPtr handle) : base(handle) { }
		public NSScrollView(NSCoder coder) : base(coder) { }
		public NSView DocumentView { get; set; }
		public bool HasVerticalScroller { get; set; }
		public bool HasHorizontalScroller { get; set; }
	}

	public class NSStackView : NSView
	{
		readonly List<NSView> arranged = new List<NSView>();

		public NSStackView() { }
		public NSStackView(IntPtr handle) : base(handle) { }
		public NSStackView(NSCoder coder) : base(coder) { }

		public NSUserInterfaceLayoutOrientation Orientation { get; set; }
		public NSStackViewDistribution Distribution { get; set; }
		public NSLayoutAttribute Alignment { get; set; }
		public double Spacing { get; set; }
		public NSView[] ArrangedSubviews => arranged.ToArray();
		public NSView[] Views => arranged.ToArray();

		public void AddArrangedSubview(NSView view)
		{
			arranged.Add(view);
			AddSubview(view);
		}

		public void AddView(NSView view, NSStackViewGravity gravity) => AddArrangedSubview(view);

		public void RemoveView(NSView view)
		{
			arranged.Remove(view);
			view.RemoveFromSuperview();
		}
	}

	public class NSGridView : NSView
	{
		public NSGridView() { }
		public NSGridView(IntPtr handle) : base(handle) { }
		public NSGridView(NSCoder coder) : base(coder) { }

		public List<NSView[]> Rows { get; } = new List<NSView[]>();

		public NSObject AddRow(params NSView[] views)
		{
			Rows.Add(views);
			foreach (var v in views)
				AddSubview(v);
			return new NSObject();
		}
	}

	public class NSTabViewItem : NSObject
	{
		public NSTabViewItem() { }
		public NSTabViewItem(NSObject identifier) { Identifier = identifier; }
		public NSTabViewItem(IntPtr handle) : base(handle) { }
		public NSObject Identifier { get; set; }
		public string Label { get; set; }
		public NSView View { get; set; }
		public NSTabView TabView { get; internal set; }
	}

	public class NSTabViewItemEventArgs : EventArgs
	{
		public NSTabViewItemEventArgs(NSTabViewItem item) { Item = item; }
		public NSTabViewItem Item { get; }
	}

	public class NSTabView : NSView
	{
		readonly List<NSTabViewItem> items = new List<NSTabViewItem>();

		public NSTabView() { }
		public NSTabView(IntPtr handle) : base(handle) { }
		public NSTabView(NSCoder coder) : base(coder) { }

		public event EventHandler<NSTabViewItemEventArgs> DidSelect;
		public event EventHandler<NSTabViewItemEventArgs> WillSelect;

		public NSTabViewItem[] Items => items.ToArray();
		public nint Count => items.Count;
		public NSTabViewItem Selected { get; private set; }

		public void Add(NSTabViewItem item) => Insert(item, items.Count);

		public void Insert(NSTabViewItem item, nint index)
		{
			item.TabView = this;
			items.Insert((int)index, item);
			if (Selected == null)
				Selected = item;
		}

		public void Remove(NSTabViewItem item)
		{
			items.Remove(item);
			if (Selected == item)
				Selected = items.FirstOrDefault();
		}

		public nint IndexOf(NSTabViewItem item) => items.IndexOf(item);

		public void Select(NSTabViewItem item)
		{
			WillSelect?.Invoke(this, new NSTabViewItemEventArgs(item));
			Selected = item;
			DidSelect?.Invoke(this, new NSTabViewItemEventArgs(item));
		}

		public void SelectAt(nint index) => Select(items[(int)index]);

		public override string Text => string.Join("|", items.Select(i => i == Selected ? $"<{i.Label}>" : i.Label));
	}

	public class NSTableColumn : NSObject
	{
		public NSTableColumn() { }
		public NSTableColumn(string identifier) { Identifier = identifier; }
		public string Identifier { get; set; }
		public string Title { get; set; }
		public double Width { get; set; }
		public bool Hidden { get; set; }
	}

	public class NSTableViewDataSource : NSObject
	{
		public virtual nint GetRowCount(NSTableView tableView) => 0;
		public virtual NSObject GetObjectValue(NSTableView tableView, NSTableColumn tableColumn, nint row) => null;
	}

	public class NSTableViewDelegate : NSObject
	{
		public virtual NSView GetViewForItem(NSTableView tableView, NSTableColumn tableColumn, nint row) => null;
		public virtual bool SelectionShouldChange(NSTableView tableView) => true;
		public virtual bool ShouldSelectRow(NSTableView tableView, nint row) => true;
		public virtual void SelectionDidChange(NSNotification notification) { }
		public virtual double GetRowHeight(NSTableView tableView, nint row) => 17;
	}

	public class NSTableCellView : NSView
	{
		public NSTextField TextField { get; set; }
		public NSImageView ImageView { get; set; }
		public override string Text => TextField?.StringValue ?? base.Text;
	}

	public class NSTableView : NSControl
	{
		readonly List<NSTableColumn> columns = new List<NSTableColumn>();
		readonly List<NSView[]> rows = new List<NSView[]>();
		NSTableViewDataSource dataSource;
		NSTableViewDelegate tableDelegate;

		public NSTableView() { }
		public NSTableView(IntPtr handle) : base(handle) { }
		public NSTableView(NSCoder coder) : base(coder) { }

		public NSTableViewDataSource DataSource { get => dataSource; set { dataSource = value; ReloadData(); } }
		public NSTableViewDelegate Delegate { get => tableDelegate; set { tableDelegate = value; ReloadData(); } }
		public nint SelectedRow { get; private set; } = -1;
		public nint RowCount => rows.Count;
		public bool AllowsEmptySelection { get; set; } = true;
		public bool AllowsMultipleSelection { get; set; }
		public bool AllowsColumnSelection { get; set; }
		public NSView HeaderView { get; set; } = new NSView();
		public CGSize IntercellSpacing { get; set; }

		public event EventHandler SelectionDidChange;

		public NSTableColumn[] TableColumns() => columns.ToArray();
		public void AddColumn(NSTableColumn tableColumn) => columns.Add(tableColumn);
		public void RemoveColumn(NSTableColumn tableColumn) => columns.Remove(tableColumn);

		/// <summary>The row views as the data source and delegate made them at the last reload.</summary>
		public NSView[][] Rows => rows.ToArray();

		/// <summary>
		/// This always returns null in this stub, whereas AppKit makes or reuses a view registered
		/// under the identifier. A delegate that returns this result therefore gets the label that
		/// ReloadData builds from GetObjectValue.
		/// </summary>
		public NSView MakeView(string identifier, NSObject owner) => null;

		/// <summary>Asks the data source for the row count and the delegate for each cell's view.</summary>
		public void ReloadData()
		{
			rows.Clear();
			if (dataSource == null)
				return;
			var count = dataSource.GetRowCount(this);
			var cols = columns.Count == 0 ? new NSTableColumn[] { null } : columns.ToArray();
			for (nint row = 0; row < count; row++)
			{
				rows.Add(cols.Select(c => tableDelegate?.GetViewForItem(this, c, row)
					?? (dataSource.GetObjectValue(this, c, row) is NSObject o ? NSTextField.CreateLabel(o.ToString()) : null)).ToArray());
			}
			if (SelectedRow >= count)
				SelectedRow = -1;
		}

		public void SelectRow(nint row, bool byExtendingSelection)
		{
			if (tableDelegate != null && (!tableDelegate.SelectionShouldChange(this) || !tableDelegate.ShouldSelectRow(this, row)))
				return;
			SelectedRow = row;
			tableDelegate?.SelectionDidChange(new NSNotification(this));
			SelectionDidChange?.Invoke(this, EventArgs.Empty);
		}

		public void DeselectAll(NSObject sender)
		{
			SelectedRow = -1;
			tableDelegate?.SelectionDidChange(new NSNotification(this));
		}

		public void ScrollRowToVisible(nint row) { }

		public override string Text => string.Join("; ", rows.Select(r => string.Join(" | ", r.Where(v => v != null).Select(v => v.Text).Where(t => !string.IsNullOrEmpty(t)).Distinct())));
	}

	public class NSCollectionViewDataSource : NSObject
	{
		public virtual nint GetNumberOfSections(NSCollectionView collectionView) => 1;
		public virtual nint GetNumberofItems(NSCollectionView collectionView, nint section) => 0;
		public virtual NSCollectionViewItem GetItem(NSCollectionView collectionView, NSIndexPath indexPath) => null;
	}

	public class NSCollectionViewDelegate : NSObject { }

	public class NSCollectionViewDelegateFlowLayout : NSCollectionViewDelegate { }

	public class NSCollectionViewItem : NSViewController
	{
		public NSCollectionViewItem() { }
		public NSCollectionViewItem(IntPtr handle) : base(handle) { }
		protected NSCollectionViewItem(NSObjectFlag t) : base(t) { }
		public NSCollectionViewItem(NSCoder coder) : base(coder) { }
		public NSCollectionViewItem(string nibNameOrNull, NSBundle nibBundleOrNull) : base(nibNameOrNull, nibBundleOrNull) { }
		public bool Selected { get; set; }
		public NSTextField TextField { get; set; }
	}

	public class NSCollectionView : NSView
	{
		readonly Dictionary<string, Type> itemClasses = new Dictionary<string, Type>();
		readonly List<NSCollectionViewItem> items = new List<NSCollectionViewItem>();

		public NSCollectionView() { }
		public NSCollectionView(IntPtr handle) : base(handle) { }
		public NSCollectionView(NSCoder coder) : base(coder) { }

		public NSCollectionViewDataSource DataSource { get; set; }
		public NSCollectionViewDelegate Delegate { get; set; }
		public bool Selectable { get; set; }

		public NSCollectionViewItem[] VisibleItems => items.ToArray();

		public void RegisterClassForItem(Type itemClass, string identifier) => itemClasses[identifier] = itemClass;

		/// <summary>Makes an item of the class registered for the identifier and loads its view.</summary>
		public NSCollectionViewItem MakeItem(string identifier, NSIndexPath indexPath)
		{
			var item = (NSCollectionViewItem)Nib.Create(itemClasses[identifier]);
			_ = item.View;
			return item;
		}

		/// <summary>Asks the data source for each section's items.</summary>
		public void ReloadData()
		{
			items.Clear();
			if (DataSource == null)
				return;
			for (nint section = 0; section < DataSource.GetNumberOfSections(this); section++)
			{
				for (nint i = 0; i < DataSource.GetNumberofItems(this, section); i++)
					items.Add(DataSource.GetItem(this, NSIndexPath.FromItemSection(i, section)));
			}
		}
	}

	public class NSImage : NSObject
	{
		public NSImage() { }
		public NSImage(string fileName) { Name = System.IO.Path.GetFileName(fileName); }
		public NSImage(NSData data) { Data = data; }
		NSData Data { get; }
		public NSImage(CGSize size) { Size = size; }
		/// <summary>The image's data as it came; nothing is converted.</summary>
		public NSData AsTiff() => Data ?? NSData.FromArray(new byte[0]);

		public string Name { get; set; }
		public CGSize Size { get; set; }
		public bool Template { get; set; }

		/// <summary>An image that carries its name; no art is needed.</summary>
		public static NSImage ImageNamed(string name) => new NSImage { Name = name };
		public NSObject Copy() => new NSImage { Name = Name, Size = Size, Template = Template };

		public override string ToString() => Name;
	}

	public class NSColor : NSObject
	{
		NSColor(string name) { Name = name; }
		public string Name { get; }
		public static NSColor Clear { get; } = new NSColor("clear");
		public static NSColor Black { get; } = new NSColor("black");
		public static NSColor White { get; } = new NSColor("white");
		public static NSColor Red { get; } = new NSColor("red");
		public static NSColor Blue { get; } = new NSColor("blue");
		public static NSColor LightGray { get; } = new NSColor("lightGray");
		public static NSColor Gray { get; } = new NSColor("gray");
		public static NSColor TertiaryLabelColor { get; } = new NSColor("tertiaryLabel");
		public static NSColor ControlText { get; } = new NSColor("controlText");
		public static NSColor FromRgba(double red, double green, double blue, double alpha) => new NSColor($"rgba({red},{green},{blue},{alpha})");
		public static NSColor FromRgb(double red, double green, double blue) => FromRgba(red, green, blue, 1);
		/// <summary>
		/// This is always opaque black in this stub, whatever the color, whereas AppKit gives the
		/// color's own components.
		/// </summary>
		public CGColor CGColor => new CGColor(0, 0, 0, 1);
		public override string ToString() => Name;
	}

	public class NSFont : NSObject
	{
		public double PointSize { get; private set; }
		public bool Bold { get; private set; }
		public static NSFont SystemFontOfSize(double fontSize) => new NSFont { PointSize = fontSize };
		public static NSFont BoldSystemFontOfSize(double fontSize) => new NSFont { PointSize = fontSize, Bold = true };
	}

	public class NSStringAttributes : NSObject
	{
		public NSColor ForegroundColor { get; set; }
		public NSColor BackgroundColor { get; set; }
		public NSFont Font { get; set; }
		public int? UnderlineStyle { get; set; }
	}

	public class NSAttributedString : NSObject
	{
		public NSAttributedString(string str) { Value = str; }
		public NSAttributedString(string str, NSStringAttributes attributes) { Value = str; Attributes = attributes; }
		public string Value { get; }
		public NSStringAttributes Attributes { get; }
		public override string ToString() => Value;
	}

	public class NSBezierPath : NSObject
	{
		readonly List<(NSBezierPathElement Element, CGPoint[] Points)> elements = new List<(NSBezierPathElement, CGPoint[])>();

		public nint ElementCount => elements.Count;

		/// <summary>
		/// Both radii are ignored in this stub. The path is a plain rectangle of five elements (a
		/// move, three lines and a close), whereas AppKit rounds the corners with curves.
		/// </summary>
		public static NSBezierPath FromRoundedRect(CGRect rect, double xRadius, double yRadius)
		{
			var path = new NSBezierPath();
			path.MoveTo(new CGPoint(rect.X, rect.Y));
			path.LineTo(new CGPoint(rect.Right, rect.Y));
			path.LineTo(new CGPoint(rect.Right, rect.Bottom));
			path.LineTo(new CGPoint(rect.X, rect.Bottom));
			path.ClosePath();
			return path;
		}

		public void MoveTo(CGPoint point) => elements.Add((NSBezierPathElement.MoveTo, new[] { point }));
		public void LineTo(CGPoint point) => elements.Add((NSBezierPathElement.LineTo, new[] { point }));
		public void CurveTo(CGPoint endPoint, CGPoint controlPoint1, CGPoint controlPoint2) => elements.Add((NSBezierPathElement.CurveTo, new[] { controlPoint1, controlPoint2, endPoint }));
		public void ClosePath() => elements.Add((NSBezierPathElement.ClosePath, new CGPoint[0]));

		public NSBezierPathElement ElementAt(nint index, out CGPoint[] points)
		{
			points = elements[(int)index].Points;
			return elements[(int)index].Element;
		}

		/// <summary>
		/// Fill and Stroke draw nothing in this stub, whereas AppKit paints the path into the
		/// current graphics context.
		/// </summary>
		public void Fill() { }
		public void Stroke() { }
	}
}
