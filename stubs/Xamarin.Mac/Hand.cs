// Stand-in for the user's hand on the macOS screen: standard input, one command a line, run on the main thread and
// aimed at the popover or window in front. It is not a GUI toolkit: it clicks, types, selects and reads out.
// A control is named by its outlet or, without one, by the action it sends (Selector:); n picks the n-th control of
// that name, counting the front controller's, then those inside its collection view items, one item after another.
//   icon                   clicks the menu-bar icon
//   click Control [n]      clicks that control (a Selector: that no control sends goes to the n-th responder to it)
//   type Control text      types into a text field, then Enter (or sets that bound key path when no such control exists)
//   select Control row     selects a table, pop-up, combo box or tab row
//   check Control [n]      toggles a button's state
//   show                   prints what is on screen
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Foundation;
using ObjCRuntime;

namespace AppKit
{
	public static class Hand
	{
		const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy;

		internal static void Start()
		{
			new Thread(() =>
			{
				string line;
				while ((line = Console.In.ReadLine()) != null)
				{
					var command = line;
					if (!string.IsNullOrWhiteSpace(command))
						MainThread.BeginInvoke(() => Do(command));
				}
			}) { IsBackground = true, Name = "Hand" }.Start();
		}

		/// <summary>Carries out one command line, as a user's hand would.</summary>
		public static void Do(string line)
		{
			var parts = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
			var front = NSApplication.SharedApplication.FrontTarget;
			try
			{
				switch (parts[0])
				{
					case "icon":
						NSStatusBar.SystemStatusBar.Icon.Button.PerformClick(null);
						return;
					case "show":
						Show(front);
						return;
				}
				if (front == null)
				{
					Screen.Print("nothing on screen");
					return;
				}
				switch (parts[0])
				{
					case "click":
						var index = parts.Length > 2 ? int.Parse(parts[2]) : 0;
						switch (Control(front, parts[1], index))
						{
							case NSControl control:
								control.PerformClick(null);
								return;
							case NSMenuItem item:
								NSApplication.SharedApplication.SendAction(item.Action, item.Target, item);
								return;
						}
						// an action that no control of a nib sends (a view without a xib)
						var target = parts[1].EndsWith(":") ? Responders(front).Where(r => NSApplication.FindAction(r.GetType(), parts[1]) != null).ElementAtOrDefault(index) : null;
						if (target == null || !NSApplication.SharedApplication.SendAction(new Selector(parts[1]), target, null))
							Screen.Print($"no control or action {parts[1]}");
						return;
					case "type":
						var text = parts.Length > 2 ? parts[2] : "";
						if (Control(front, parts[1], 0) is NSTextField field)
							field.Type(text);
						else
							front.SetValueForKeyPath(new NSString(text), new NSString(parts[1]));
						return;
					case "select":
						var row = int.Parse(parts[2]);
						switch (Control(front, parts[1], 0))
						{
							case NSTableView table: table.SelectRow(row, false); break;
							case NSPopUpButton popUp: popUp.SelectItem(row); popUp.PerformClick(null); break;
							case NSComboBox combo: combo.SelectItem(row); combo.PerformClick(null); break;
							case NSTabView tabs: tabs.SelectAt(row); break;
						}
						return;
					case "check":
						var button = (NSButton)Control(front, parts[1], parts.Length > 2 ? int.Parse(parts[2]) : 0);
						if (button.ButtonType == NSButtonType.MomentaryPushIn)
							button.SetButtonType(NSButtonType.Switch); // a button of no xib: the check box the command names
						button.PerformClick(null);
						return;
					default:
						Screen.Print($"unknown command {parts[0]}");
						return;
				}
			}
			catch (Exception ex)
			{
				Screen.Print($"cannot {line}: {(ex is TargetInvocationException t ? t.InnerException : ex).Message}");
			}
		}

		/// <summary>The n-th control of that name: the front controller's first, then those of its collection view items.</summary>
		static object Control(NSObject front, string name, int index) => Responders(front).SelectMany(r => Named(r, name)).ElementAtOrDefault(index);

		/// <summary>The owner's outlet of that name, or else the controls of its xib that send that action.</summary>
		static IEnumerable<object> Named(NSObject owner, string name)
		{
			var property = owner.GetType().GetProperty(name, All);
			if (property?.GetCustomAttribute<OutletAttribute>() != null)
				return new[] { property.GetValue(owner) };
			return owner is NSViewController c ? c.NibObjects.Where(o => (o as NSControl)?.Action?.Name == name || (o as NSMenuItem)?.Action?.Name == name) : Enumerable.Empty<object>();
		}

		/// <summary>The controller's view when it is the nib's own view class (with outlets and actions of its own).</summary>
		static NSView NibView(NSViewController controller) => controller.IsViewLoaded && controller.View.GetType() != typeof(NSView) ? controller.View : null;

		static IEnumerable<(string Name, object Value)> Outlets(object owner) =>
			owner.GetType().GetProperties(All).Where(p => p.GetCustomAttribute<OutletAttribute>() != null).Select(p => (p.Name, p.GetValue(owner)));

		/// <summary>The front controller, then the items of its collection views, depth first.</summary>
		static IEnumerable<NSObject> Responders(NSObject front)
		{
			yield return front;
			if (front is NSViewController c && NibView(c) is NSView view)
				yield return view;
			foreach (var collection in Outlets(front).Select(o => o.Value).OfType<NSCollectionView>())
			{
				foreach (var item in collection.VisibleItems)
				{
					foreach (var r in Responders(item))
						yield return r;
				}
			}
		}

		/// <summary>Prints the front controller: each outlet's text or state, each other control by its action, each
		/// table's rows, its bound properties.</summary>
		public static void Show(NSObject front)
		{
			var icon = NSStatusBar.SystemStatusBar.Icon;
			Screen.Print($"icon: {icon?.Button.Image?.Name}");
			if (front == null)
			{
				Screen.Print("nothing on screen");
				return;
			}
			Screen.Print($"front: {front.GetType().Name}");
			Print(front, "  ");
			if (front is NSViewController c && NibView(c) is NSView view)
				Print(view, "  ");
		}

		static void Print(NSObject owner, string indent)
		{
			foreach (var (name, value) in Outlets(owner).OrderBy(o => o.Name))
			{
				switch (value)
				{
					case NSCollectionView collection:
						Screen.Print($"{indent}{name}: {collection.VisibleItems.Length} items");
						foreach (var item in collection.VisibleItems)
						{
							Screen.Print($"{indent}  - {item.GetType().Name}");
							Print(item, indent + "    ");
						}
						break;
					case NSView view:
						Screen.Print($"{indent}{name}{(view.Hidden ? " (hidden)" : "")}{(view is NSControl c && !c.Enabled ? " (disabled)" : "")}: {view.Text}");
						break;
					case NSMenuItem menuItem:
						Screen.Print($"{indent}{name}{(menuItem.Hidden ? " (hidden)" : "")}: {menuItem.Title}");
						break;
				}
			}
			if (owner is NSViewController controller)
			{
				// the controls of its xib that have no outlet, named by the action they send
				var outlets = Outlets(owner).Concat(NibView(controller) is NSView view ? Outlets(view) : new (string, object)[0]).Select(o => o.Value).ToList();
				foreach (var o in controller.NibObjects.Where(o => !outlets.Contains(o)))
				{
					if (o is NSControl control && control.Action != null)
						Screen.Print($"{indent}{control.Action.Name}{(control.Hidden ? " (hidden)" : "")}{(!control.Enabled ? " (disabled)" : "")} {control.Text}");
					else if (o is NSMenuItem item && item.Action != null)
						Screen.Print($"{indent}{item.Action.Name}{(item.Hidden ? " (hidden)" : "")} {item.Title}");
				}
			}
			foreach (var property in owner.GetType().GetProperties(All).Where(p => p.GetCustomAttribute<ExportAttribute>() is ExportAttribute e && !(e is OutletAttribute) && p.GetIndexParameters().Length == 0).OrderBy(p => p.Name))
			{
				object value;
				try { value = property.GetValue(owner); }
				catch (Exception ex) { value = $"<{(ex.InnerException ?? ex).GetType().Name}>"; }
				var key = property.GetCustomAttribute<ExportAttribute>().Selector ?? property.Name;
				if (value is NSObject nested && !(value is NSString) && !(value is NSValue) && !(value is NSImage) && property.Name == "Model")
				{
					Screen.Print($"{indent}{key}:");
					Print(nested, indent + "  ");
				}
				else
					Screen.Print($"{indent}{key} = {value}");
			}
		}
	}
}
