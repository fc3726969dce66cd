// Stand-in for the user's hand on the macOS screen: standard input, one command a line, run on the main thread and
// aimed at the popover or window in front. It is not a GUI toolkit: it clicks, types, selects and reads out.
//   icon                   clicks the menu-bar icon
//   click Selector: [n]    sends that action to the front controller (or to the n-th of its items that has it)
//   click Outlet           clicks that control
//   type Outlet text       types into a text field (or sets that bound key path when no such outlet exists)
//   select Outlet row      selects a table, pop-up, combo box or tab row
//   check Outlet           toggles a button's state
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
					case "click" when parts[1].EndsWith(":"):
						var index = parts.Length > 2 ? int.Parse(parts[2]) : 0;
						var target = Responders(front).Where(r => NSApplication.FindAction(r.GetType(), parts[1]) != null).ElementAtOrDefault(index);
						if (target == null || !NSApplication.SharedApplication.SendAction(new Selector(parts[1]), target, null))
							Screen.Print($"no action {parts[1]}");
						return;
					case "click":
						((NSControl)Outlet(front, parts[1])).PerformClick(null);
						return;
					case "type":
						var text = parts.Length > 2 ? parts[2] : "";
						if (Outlet(front, parts[1]) is NSTextField field)
							field.Type(text);
						else
							front.SetValueForKeyPath(new NSString(text), new NSString(parts[1]));
						return;
					case "select":
						var row = int.Parse(parts[2]);
						switch (Outlet(front, parts[1]))
						{
							case NSTableView table: table.SelectRow(row, false); break;
							case NSPopUpButton popUp: popUp.SelectItem(row); popUp.PerformClick(null); break;
							case NSComboBox combo: combo.SelectItem(row); break;
							case NSTabView tabs: tabs.SelectAt(row); break;
						}
						return;
					case "check":
						var button = (NSButton)Outlet(front, parts[1]);
						button.SetButtonType(NSButtonType.Switch);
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

		static object Outlet(NSObject owner, string name)
		{
			var property = owner.GetType().GetProperty(name, All);
			if (property?.GetCustomAttribute<OutletAttribute>() != null)
				return property.GetValue(owner);
			return owner is NSViewController c && NibView(c) is NSView view ? Outlet(view, name) : null;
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

		/// <summary>Prints the front controller: each outlet's text or state, each table's rows, its bound properties.</summary>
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
