// Stand-in for the macOS AppKit binding: the application, its delegate and main thread, controllers with the nib
// loader (reading a nib's .xib beside the program), popovers, windows, the status bar, alerts and the workspace. Only the members the program calls. Nothing
// is drawn: what a user would see is printed as one line (see Foundation.Screen), and standard input plays the
// user's hand (see Hand.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using System.Runtime.InteropServices;
using CoreGraphics;
using Foundation;
using ObjCRuntime;

namespace AppKit
{
	public class NSResponder : NSObject
	{
		public NSResponder() { }
		public NSResponder(IntPtr handle) : base(handle) { }
		protected NSResponder(NSObjectFlag t) : base(t) { }
		public NSResponder(NSCoder coder) : base(coder) { }

		public virtual bool BecomeFirstResponder() => true;
		public virtual void KeyUp(NSEvent theEvent) { }
		public virtual void KeyDown(NSEvent theEvent) { }
	}

	public class NSEvent : NSObject
	{
		public string Characters { get; set; }
	}

	public class NSApplicationDelegate : NSObject
	{
		public virtual void DidFinishLaunching(NSNotification notification) { }
		public virtual void WillTerminate(NSNotification notification) { }
		public virtual bool ApplicationShouldTerminateAfterLastWindowClosed(NSApplication sender) => false;
	}

	public enum NSApplicationActivationPolicy { Regular, Accessory, Prohibited }

	[Flags]
	public enum NSApplicationActivationOptions : ulong { ActivateAllWindows = 1, ActivateIgnoringOtherApps = 2 }

	public class NSApplication : NSResponder
	{
		public static NSApplication SharedApplication { get; } = new NSApplication();

		public NSApplicationDelegate Delegate { get; set; }
		public NSApplicationActivationPolicy ActivationPolicy { get; set; }
		/// <summary>The main menu as the main nib would give it: application, File, Edit and Window, each with an empty
		/// submenu (no window is listed).</summary>
		public NSMenu Menu { get; set; } = new NSMenu { Items = { new NSMenuItem("App") { Submenu = new NSMenu() },
			new NSMenuItem("File") { Submenu = new NSMenu() }, new NSMenuItem("Edit") { Submenu = new NSMenu() }, new NSMenuItem("Window") { Submenu = new NSMenu() } } };

		/// <summary>The popover or window in front, which standard input's commands are aimed at.</summary>
		public NSObject FrontTarget { get; internal set; }

		/// <summary>
		/// Empty here, while Xamarin.Mac's NSApplication.Init sets up the native runtime and is
		/// needed before other AppKit calls.
		/// </summary>
		public static void Init() { }

		/// <summary>
		/// Creates the class registered as "AppDelegate" (as the main nib would), calls its AwakeFromNib and
		/// DidFinishLaunching, then runs the main thread's queue until Terminate, Ctrl+C or SIGTERM, then WillTerminate.
		/// </summary>
		public static void Main(string[] args)
		{
			var type = Nib.Registered(typeof(NSApplicationDelegate), "AppDelegate");
			var app = SharedApplication;
			// a Mac user's home always holds its preferences folder
			System.IO.Directory.CreateDirectory(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Preferences"));
			using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; MainThread.Stop(); }))
			using (PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; MainThread.Stop(); }))
			{
				MainThread.BeginInvokeWhenRunning(() =>
				{
					app.Delegate = (NSApplicationDelegate)Activator.CreateInstance(type);
					app.Delegate.AwakeFromNib();
					app.Delegate.DidFinishLaunching(new NSNotification(app));
					Hand.Start();
				});
				MainThread.Run();
			}
			app.Delegate?.WillTerminate(new NSNotification(app));
		}

		/// <summary>
		/// Only stops the main-thread queue, so Main returns and then calls WillTerminate; AppKit's
		/// Terminate asks the delegate whether to quit and ends the process without returning.
		/// </summary>
		public void Terminate(NSObject sender) => MainThread.Stop();

		public void ActivateIgnoringOtherApps(bool flag) { }

		/// <summary>
		/// Returns 0 at once after showing the window, while AppKit's RunModalForWindow blocks in a
		/// modal loop until StopModal or AbortModal and answers the code they set.
		/// </summary>
		public nint RunModalForWindow(NSWindow window)
		{
			window.MakeKeyAndOrderFront(this);
			return 0;
		}

		public void StopModal() { }

		/// <summary>Calls the target's method marked [Action]/[Export] with that selector.</summary>
		public bool SendAction(Selector theAction, NSObject theTarget, NSObject sender)
		{
			// A null target finds no method here and gives false, while AppKit sends an action
			// with no target along the responder chain.
			var method = FindAction(theTarget?.GetType(), theAction.Name);
			if (method == null)
				return false;
			var parameters = method.GetParameters();
			method.Invoke(theTarget, parameters.Length == 0 ? null : new object[] { parameters[0].ParameterType.IsInstanceOfType(sender) ? sender : null });
			return true;
		}

		internal static MethodInfo FindAction(Type type, string selector)
		{
			for (var t = type; t != null; t = t.BaseType)
			{
				var method = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
					.FirstOrDefault(m => m.GetCustomAttribute<ExportAttribute>()?.Selector == selector && m.GetParameters().Length <= 1);
				if (method != null)
				{
					// a partial method's attribute sits on its declaration; the body is the same method
					return method;
				}
			}
			return null;
		}
	}

	public class NSRunningApplication : NSObject
	{
		public static NSRunningApplication CurrentApplication { get; } = new NSRunningApplication();

		/// <summary>
		/// Does nothing but return true, while AppKit's Activate brings the application's windows
		/// to the front.
		/// </summary>
		public bool Activate(NSApplicationActivationOptions options) => true;
	}

	/// <summary>
	/// Plays Interface Builder's loader. A nib with a .xib beside the program (Interface Builder's XML) gets the xib's
	/// objects, outlets, actions, bindings, tags, items and titles; without one, outlets still null get a new instance
	/// of their declared type.
	/// </summary>
	public static class Nib
	{
		const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

		/// <summary>The classes of the xib's object elements; a customClass registered under its name comes first.</summary>
		static readonly Dictionary<string, Type> Elements = new Dictionary<string, Type>
		{
			["customObject"] = typeof(NSObject), ["view"] = typeof(NSView), ["customView"] = typeof(NSView), ["textField"] = typeof(NSTextField),
			["secureTextField"] = typeof(NSSecureTextField), ["searchField"] = typeof(NSSearchField), ["button"] = typeof(NSButton),
			["popUpButton"] = typeof(NSPopUpButton), ["comboBox"] = typeof(NSComboBox), ["menu"] = typeof(NSMenu), ["menuItem"] = typeof(NSMenuItem),
			["tableView"] = typeof(NSTableView), ["collectionView"] = typeof(NSCollectionView), ["scrollView"] = typeof(NSScrollView),
			["stackView"] = typeof(NSStackView), ["imageView"] = typeof(NSImageView), ["progressIndicator"] = typeof(NSProgressIndicator), ["box"] = typeof(NSBox),
		};

		/// <summary>
		/// Loads the nib's .xib for its owner (File's Owner, id -2), when the program ships one: creates the objects,
		/// connects outlets, actions and bindings, then wakes each object. Answers the view on the owner's "view" outlet
		/// (else the first view made) and the objects made, or null when there is no such file.
		/// </summary>
		internal static (NSView View, NSObject[] Objects)? Load(NSObject owner, string nibName)
		{
			var path = nibName == null ? null : NSBundle.MainBundle.PathForResource(nibName, "xib");
			if (path == null || !File.Exists(path))
				return null;
			var objects = new Dictionary<string, NSObject> { ["-2"] = owner };
			var made = new List<NSObject>();
			var document = XDocument.Load(path);
			foreach (var element in document.Root.Element("objects").Elements())
				Make(element, null, objects, made);
			NSView view = null;
			foreach (var connection in document.Descendants("connections").SelectMany(c => c.Elements()))
			{
				var source = objects[(string)connection.Parent.Parent.Attribute("id")];
				var destination = objects[(string)connection.Attribute("destination") ?? (string)connection.Attribute("target")];
				switch (connection.Name.LocalName)
				{
					case "outlet" when (string)connection.Attribute("property") == "view" && source == owner:
						view = (NSView)destination;
						break;
					case "outlet":
						SetOutlet(source, (string)connection.Attribute("property"), destination);
						break;
					case "action" when source is NSMenuItem item:
						item.Target = destination;
						item.Action = new Selector((string)connection.Attribute("selector"));
						break;
					case "action":
						((NSControl)source).Target = destination;
						((NSControl)source).Action = new Selector((string)connection.Attribute("selector"));
						break;
					case "binding":
						source.Bind((string)connection.Attribute("name"), destination, (string)connection.Attribute("keyPath"), null);
						new Binding(source, (string)connection.Attribute("name"), destination, (string)connection.Attribute("keyPath")).Update();
						break;
				}
			}
			foreach (var o in made)
				o.AwakeFromNib();
			return (view ?? made.OfType<NSView>().First(), made.ToArray());
		}

		/// <summary>Makes the element's object (an element of no class, such as a cell, gives its parent its title,
		/// button type and items), puts it in its parent, then makes the elements inside it.</summary>
		static void Make(XElement element, NSObject parent, Dictionary<string, NSObject> objects, List<NSObject> made)
		{
			var obj = parent;
			var id = (string)element.Attribute("id");
			var name = element.Name.LocalName;
			if (id != null && objects.TryGetValue(id, out var known))
				obj = known;
			else if (Elements.TryGetValue(name, out var type))
			{
				var customClass = (string)element.Attribute("customClass");
				obj = (NSObject)Create((customClass == null ? null : Registered(type, customClass)) ?? type);
				objects[id] = obj;
				made.Add(obj);
				switch (parent)
				{
					case NSMenu menu when obj is NSMenuItem item: menu.Items.Add(item); break;
					case NSPopUpButton popUp when obj is NSMenu menu: popUp.Menu = menu; break;
					case NSScrollView scroll when obj is NSView view && scroll.DocumentView == null: scroll.DocumentView = view; scroll.AddSubview(view); break;
					case NSStackView stack when obj is NSView view: stack.AddArrangedSubview(view); break;
					case NSView superview when obj is NSView view: superview.AddSubview(view); break;
				}
				var tag = (int?)element.Attribute("tag") ?? 0;
				if (obj is NSControl control)
					control.Tag = tag;
				if (obj is NSMenuItem menuItem)
				{
					menuItem.Tag = tag;
					menuItem.Title = (string)element.Attribute("title");
				}
			}
			else if (parent is NSControl cell)
			{
				if (element.Attribute("title") is XAttribute title)
					cell.StringValue = title.Value;
				if (cell is NSButton button && (string)element.Attribute("type") is string buttonType)
					button.SetButtonType(buttonType == "check" ? NSButtonType.Switch : buttonType == "radio" ? NSButtonType.Radio : NSButtonType.MomentaryPushIn);
				if (cell is NSComboBox combo && name == "objectValues")
					combo.Add(element.Elements("string").Select(s => (NSObject)new NSString(s.Value)).ToArray());
			}
			foreach (var child in element.Elements().Where(e => e.Name.LocalName != "connections"))
				Make(child, obj, objects, made);
		}

		static void SetOutlet(NSObject source, string name, NSObject value)
		{
			for (var t = source.GetType(); t != null; t = t.BaseType)
			{
				var property = t.GetProperty(name, All);
				if (property?.GetCustomAttribute<OutletAttribute>() != null)
				{
					property.SetValue(source, value);
					return;
				}
			}
			throw new InvalidOperationException($"{source.GetType().Name} has no outlet {name}");
		}

		/// <summary>A control bound to a key path: it shows the path's value again whenever an object along the path
		/// announces a change (the control carries the user's edits back through NSObject.Bind).</summary>
		sealed class Binding : NSObject
		{
			readonly NSObject control, root;
			readonly string name, keyPath;
			readonly List<(NSObject Object, string Key)> observed = new List<(NSObject, string)>();

			public Binding(NSObject control, string name, NSObject root, string keyPath)
			{
				this.control = control;
				this.name = name;
				this.root = root;
				this.keyPath = keyPath;
			}

			public void Update()
			{
				var path = new List<(NSObject Object, string Key)>();
				var value = root;
				foreach (var key in keyPath.Split('.'))
				{
					if (value == null)
						break;
					path.Add((value, key));
					value = value.ValueForKey(key);
				}
				if (!path.SequenceEqual(observed))
				{
					// another object along the path: observe the new ones
					foreach (var (o, key) in observed)
						o.RemoveObserver(this, key);
					observed.Clear();
					foreach (var (o, key) in path)
						o.AddObserver(this, key, NSKeyValueObservingOptions.New, IntPtr.Zero);
					observed.AddRange(path);
				}
				switch (control)
				{
					case NSPopUpButton popUp when name == "selectedIndex": popUp.SelectItem(value is NSNumber n ? n.Int32Value : -1); break;
					case NSButton button when name == "title": button.Title = value?.ToString(); break;
					case NSTextField field when name == "value": field.StringValue = value?.ToString(); break;
				}
			}

			public override void ObserveValue(NSString keyPath, NSObject ofObject, NSDictionary change, IntPtr context) => Update();
		}

		public static void FillOutlets(NSObject owner)
		{
			for (var t = owner.GetType(); t != null && t != typeof(NSObject); t = t.BaseType)
			{
				foreach (var property in t.GetProperties(All).Where(p => p.GetCustomAttribute<OutletAttribute>() != null && p.CanWrite))
				{
					if (property.GetValue(owner) == null)
						property.SetValue(owner, Create(property.PropertyType));
				}
			}
		}

		/// <summary>A registered class named like the nib, or else the given type, as the nib's top object.</summary>
		public static T CreateTop<T>(string nibName) where T : NSObject
		{
			return (T)Create((nibName == null ? null : Registered(typeof(T), nibName)) ?? typeof(T));
		}

		/// <summary>The class of the given kind registered under that name in the loaded assemblies.</summary>
		public static Type Registered(Type kind, string name) => AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic)
			.SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(x => x != null).ToArray(); } })
			.FirstOrDefault(x => kind.IsAssignableFrom(x) && x.GetCustomAttribute<RegisterAttribute>(false)?.Name == name);

		internal static object Create(Type type)
		{
			var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
			var ctor = type.GetConstructor(flags, null, Type.EmptyTypes, null);
			object created = ctor != null ? ctor.Invoke(null) : type.GetConstructor(flags, null, new[] { typeof(IntPtr) }, null).Invoke(new object[] { IntPtr.Zero });
			if (created is NSTableView table && table.TableColumns().Length == 0)
			{
				// the program's table delegates address up to two columns
				table.AddColumn(new NSTableColumn("0"));
				table.AddColumn(new NSTableColumn("1"));
			}
			return created;
		}
	}

	public class NSViewController : NSResponder
	{
		NSView view;
		bool loading;

		public NSViewController() { }
		public NSViewController(IntPtr handle) : base(handle) { }
		protected NSViewController(NSObjectFlag t) : base(t) { }
		public NSViewController(NSCoder coder) : base(coder) { }
		public NSViewController(string nibNameOrNull, NSBundle nibBundleOrNull) { NibName = nibNameOrNull; }

		public string NibName { get; }
		public virtual NSObject RepresentedObject { get; set; }
		public string Title { get; set; }
		public CGSize PreferredContentSize { get; set; }
		public bool IsViewLoaded => view != null;
		/// <summary>The objects the controller's xib made, which the user's hand reaches.</summary>
		internal NSObject[] NibObjects { get; private set; } = new NSObject[0];

		/// <summary>Read for the first time, it loads the nib: its objects and outlets, then AwakeFromNib and ViewDidLoad.</summary>
		public NSView View
		{
			get
			{
				if (view == null && !loading)
				{
					loading = true;
					var nib = Nib.Load(this, NibName);
					if (nib != null)
					{
						// the xib's objects, each awake
						view = nib.Value.View;
						NibObjects = nib.Value.Objects;
					}
					else
					{
						view = Nib.CreateTop<NSView>(NibName);
						Nib.FillOutlets(this);
						if (view.GetType() != typeof(NSView))
						{
							// the nib's own view class: its outlets and AwakeFromNib too
							Nib.FillOutlets(view);
							view.AwakeFromNib();
						}
					}
					AwakeFromNib();
					ViewDidLoad();
				}
				return view;
			}
			set { view = value; }
		}

		public virtual void ViewDidLoad() { }
		public virtual void ViewWillAppear() { }
		public virtual void ViewDidAppear() { }
		public virtual void ViewWillDisappear() { }
		public virtual void ViewDidDisappear() { }
	}

	public class NSWindowController : NSResponder
	{
		NSWindow window;
		readonly string windowNibName;
		bool loading;

		public NSWindowController() { }
		public NSWindowController(IntPtr handle) : base(handle) { }
		protected NSWindowController(NSObjectFlag t) : base(t) { }
		public NSWindowController(NSCoder coder) : base(coder) { }
		public NSWindowController(string windowNibName) { this.windowNibName = windowNibName; }
		/// <summary>
		/// The owner is ignored, while AppKit makes it the nib's File's Owner, which receives the
		/// nib's outlets and actions.
		/// </summary>
		public NSWindowController(string windowNibName, NSObject owner) : this(windowNibName) { }
		public NSWindowController(NSWindow window) { this.window = window; window.WindowController = this; }

		public string WindowNibName => windowNibName;
		public bool IsWindowLoaded => window != null;

		/// <summary>Read for the first time, it loads the nib: the window, outlets, then AwakeFromNib and WindowDidLoad.</summary>
		public NSWindow Window
		{
			get
			{
				if (window == null && !loading)
				{
					loading = true;
					WindowWillLoad();
					// No .xib is read for windows: the window is a new instance of the class
					// registered under the nib's name (else NSWindow), and null outlets get fresh
					// objects, while AppKit builds the window and its contents from the nib.
					window = Nib.CreateTop<NSWindow>(windowNibName);
					window.WindowController = this;
					Nib.FillOutlets(this);
					Nib.FillOutlets(window);
					window.AwakeFromNib();
					AwakeFromNib();
					WindowDidLoad();
				}
				return window;
			}
			set { window = value; }
		}

		public virtual void WindowWillLoad() { }
		public virtual void WindowDidLoad() { }

		public virtual void ShowWindow(NSObject sender) => Window.MakeKeyAndOrderFront(sender);

		public virtual void Close() => Window?.Close();
	}

	[Flags]
	public enum NSWindowStyle : ulong
	{
		Borderless = 0, Titled = 1, Closable = 2, Miniaturizable = 4, Resizable = 8, FullSizeContentView = 1 << 15
	}

	public enum NSWindowButton { CloseButton, MiniaturizeButton, ZoomButton, ToolbarButton, DocumentIconButton, DocumentVersionsButton = 6, FullScreenButton }
	public enum NSWindowTitleVisibility { Visible, Hidden }
	public enum NSWindowLevel : long { Normal = 0, Floating = 3, ModalPanel = 8 }
	public enum NSWindowAnimationBehavior { Default = 0, None = 2, DocumentWindow, UtilityWindow, AlertPanel }
	public enum NSBackingStore : ulong { Retained, Nonretained, Buffered }

	public class NSWindow : NSResponder
	{
		readonly System.Collections.Generic.Dictionary<NSWindowButton, NSButton> buttons = new System.Collections.Generic.Dictionary<NSWindowButton, NSButton>();

		public NSWindow() { }
		public NSWindow(IntPtr handle) : base(handle) { }
		protected NSWindow(NSObjectFlag t) : base(t) { }
		public NSWindow(NSCoder coder) : base(coder) { }
		public NSWindow(CGRect contentRect, NSWindowStyle aStyle, NSBackingStore bufferingType, bool deferCreation) { Frame = contentRect; StyleMask = aStyle; }

		public string Title { get; set; }
		public CGRect Frame { get; set; } = new CGRect(0, 0, 480, 320);
		public NSView ContentView { get; set; } = new NSView();
		public NSViewController ContentViewController { get; set; }
		public NSWindowController WindowController { get; set; }
		public NSWindowStyle StyleMask { get; set; }
		public NSWindowLevel Level { get; set; }
		public NSWindowTitleVisibility TitleVisibility { get; set; }
		public bool TitlebarAppearsTransparent { get; set; }
		public NSWindowAnimationBehavior AnimationBehavior { get; set; }
		public bool MovableByWindowBackground { get; set; }
		public bool IsOpaque { get; set; } = true;
		public bool ShowsToolbarButton { get; set; }
		public bool CanHide { get; set; } = true;
		public bool IsVisible { get; private set; }
		public NSObject Delegate { get; set; }
		public NSScreen Screen => NSScreen.MainScreen;

		public event EventHandler WillClose;
		/// <summary>Raised when the window is put in front, and when it leaves the screen.</summary>
		public event EventHandler DidBecomeKey, DidResignKey;

		public NSButton StandardWindowButton(NSWindowButton b)
		{
			if (!buttons.TryGetValue(b, out var button))
				buttons[b] = button = new NSButton();
			return button;
		}

		public void SetFrame(CGRect frameRect, bool display) => Frame = frameRect;
		public void SetFrameOrigin(CGPoint aPoint) => Frame = new CGRect(aPoint, Frame.Size);
		public void RecalculateKeyViewLoop() { }
		public void SetFrame(CGRect frameRect, bool display, bool animate) => Frame = frameRect;
		/// <summary>
		/// Leaves Frame unchanged, while AppKit moves the window to the middle of the screen.
		/// </summary>
		public void Center() { }
		/// <summary>
		/// Returns true without calling the responder's BecomeFirstResponder or changing any state,
		/// unlike AppKit, which asks the old and new responders and makes the new one first
		/// responder.
		/// </summary>
		public bool MakeFirstResponder(NSResponder responder) => true;

		public virtual void MakeKeyAndOrderFront(NSObject sender)
		{
			IsVisible = true;
			NSApplication.SharedApplication.FrontTarget = (NSObject)WindowController ?? (NSObject)ContentViewController ?? this;
			Foundation.Screen.Print($"window shown: {(WindowController ?? (NSObject)this).GetType().Name}");
			// Putting a window in front does not resign the window that was in front: DidResignKey
			// is raised only when a window is hidden, while in AppKit a window stops being key as
			// soon as another becomes key.
			DidBecomeKey?.Invoke(this, EventArgs.Empty);
		}

		public void OrderFront(NSObject sender) => MakeKeyAndOrderFront(sender);

		public void OrderOut(NSObject sender) => Hide();

		public virtual void Close()
		{
			WillClose?.Invoke(this, EventArgs.Empty);
			Hide();
		}

		public virtual void PerformClose(NSObject sender) => Close();

		void Hide()
		{
			if (!IsVisible)
				return;
			IsVisible = false;
			var app = NSApplication.SharedApplication;
			if (app.FrontTarget == WindowController || app.FrontTarget == ContentViewController || app.FrontTarget == this)
				app.FrontTarget = null;
			Foundation.Screen.Print($"window closed: {(WindowController ?? (NSObject)this).GetType().Name}");
			DidResignKey?.Invoke(this, EventArgs.Empty);
		}
	}

	public enum NSPopoverBehavior { ApplicationDefined, Transient, Semitransient }
	public enum NSRectEdge { MinXEdge, MinYEdge, MaxXEdge, MaxYEdge }

	public class NSPopover : NSResponder
	{
		/// <summary>
		/// Behavior is only stored: a transient popover here closes only through Close or its
		/// window, while AppKit closes it when the user clicks outside it.
		/// </summary>
		public NSPopoverBehavior Behavior { get; set; }
		public NSViewController ContentViewController { get; set; }
		public CGSize ContentSize { get; set; }
		public bool Animates { get; set; }
		public bool Shown { get; private set; }

		/// <summary>Shows the content controller: its view is loaded, it appears, and it is the target in front.</summary>
		public void Show(CGRect relativePositioningRect, NSView positioningView, NSRectEdge preferredEdge)
		{
			var controller = ContentViewController;
			var window = controller.View.Window = new NSWindow();
			// the popover's window: closing it closes the popover while it shows this controller
			window.WillClose += (s, e) => { if (ContentViewController == controller) Close(); };
			Shown = true;
			NSApplication.SharedApplication.FrontTarget = controller;
			Foundation.Screen.Print($"popover shown: {controller.GetType().Name}");
			controller.ViewWillAppear();
			controller.ViewDidAppear();
		}

		/// <summary>
		/// Close does not call the content controller's ViewWillDisappear and ViewDidDisappear,
		/// which AppKit sends as the popover goes away.
		/// </summary>
		public void Close()
		{
			if (!Shown)
				return;
			Shown = false;
			if (NSApplication.SharedApplication.FrontTarget == ContentViewController)
				NSApplication.SharedApplication.FrontTarget = null;
			Foundation.Screen.Print($"popover closed: {ContentViewController?.GetType().Name}");
		}

		public void PerformClose(NSObject sender) => Close();
	}

	public enum NSStatusItemLength { Variable = -1, Square = -2 }

	public class NSStatusBar : NSObject
	{
		public static NSStatusBar SystemStatusBar { get; } = new NSStatusBar();

		public NSStatusItem Icon { get; private set; }

		public NSStatusItem CreateStatusItem(NSStatusItemLength length)
		{
			Icon = new NSStatusItem();
			Foundation.Screen.Print("menu-bar icon set up");
			return Icon;
		}
	}

	public class NSStatusItem : NSObject
	{
		public NSStatusBarButton Button { get; } = new NSStatusBarButton();
	}

	public class NSStatusBarButton : NSButton
	{
		public NSStatusBarButton()
		{
			Window = new NSWindow { Frame = new CGRect(0, NSScreen.MainScreen.Frame.Height - 22, 22, 22) };
			Bounds = new CGRect(0, 0, 22, 22);
		}
	}

	public class NSScreen : NSObject
	{
		public static NSScreen MainScreen { get; } = new NSScreen();
		/// <summary>
		/// A fixed 1440 by 900 screen with a 22-point menu bar cut from the visible frame, whatever
		/// display the machine has; AppKit reports the real main screen.
		/// </summary>
		public CGRect Frame { get; } = new CGRect(0, 0, 1440, 900);
		public CGRect VisibleFrame { get; } = new CGRect(0, 0, 1440, 878);
	}

	public class NSAppearance : NSObject
	{
		public const string NameAqua = "NSAppearanceNameAqua";
		public const string NameDarkAqua = "NSAppearanceNameDarkAqua";
		/// <summary>
		/// Always starts as the light appearance, unlike AppKit, where it follows the system's
		/// light or dark setting.
		/// </summary>
		public static NSAppearance CurrentAppearance { get; set; } = new NSAppearance { Name = NameAqua };
		public string Name { get; set; }
		public static NSAppearance GetAppearance(string name) => new NSAppearance { Name = name };
	}

	public enum NSAlertStyle { Warning, Informational, Critical }

	public class NSAlert : NSObject
	{
		readonly System.Collections.Generic.List<NSButton> buttons = new System.Collections.Generic.List<NSButton>();

		public string MessageText { get; set; }
		public string InformativeText { get; set; }
		public NSAlertStyle AlertStyle { get; set; }
		public NSImage Icon { get; set; }
		public NSWindow Window { get; } = new NSWindow();
		public NSButton[] Buttons => buttons.ToArray();

		public NSButton AddButton(string title)
		{
			var button = new NSButton { Title = title };
			buttons.Add(button);
			return button;
		}

		/// <summary>Prints the message and answers with its first button.</summary>
		public nint RunModal()
		{
			Foundation.Screen.Print($"alert: {MessageText}" + (string.IsNullOrEmpty(InformativeText) ? "" : $": {InformativeText}"));
			// Returns at once with the first button's code, 1000; AppKit's RunModal waits for the
			// user to press a button and returns 1000 plus that button's position.
			return 1000;
		}

		/// <summary>
		/// Calls onEnded before returning, while AppKit shows the alert as a sheet, returns at once
		/// and calls the handler only after the user answers.
		/// </summary>
		public void BeginSheetForResponse(NSWindow window, Action<nint> onEnded) => onEnded?.Invoke(RunModal());

		public nint RunSheetModal(NSWindow window) => RunModal();
	}

	public class NSWorkspace : NSObject
	{
		public static NSWorkspace SharedWorkspace { get; } = new NSWorkspace();

		public bool OpenUrl(NSUrl url)
		{
			// Only prints the URL and reports success, while AppKit opens it in its default
			// application.
			Foundation.Screen.Print($"workspace opens: {url}");
			return true;
		}

		public bool OpenFile(string fullPath)
		{
			Foundation.Screen.Print($"workspace opens: {fullPath}");
			return true;
		}
	}

	public class NSAnimationContext : NSObject
	{
		static NSAnimationContext current;
		public static NSAnimationContext CurrentContext => current ?? (current = new NSAnimationContext());
		public double Duration { get; set; }
		public Action CompletionHandler { get; set; }

		public static void BeginGrouping() => current = new NSAnimationContext();

		/// <summary>Nothing animates: the completion runs at once.</summary>
		public static void EndGrouping()
		{
			var handler = CurrentContext.CompletionHandler;
			current = null;
			handler?.Invoke();
		}

		public static void RunAnimation(Action<NSAnimationContext> changes, Action completionHandler)
		{
			changes(new NSAnimationContext());
			completionHandler?.Invoke();
		}
	}

	public class NSValueTransformer : NSObject
	{
		static readonly System.Collections.Generic.Dictionary<string, NSValueTransformer> named = new System.Collections.Generic.Dictionary<string, NSValueTransformer>();
		public static void SetValueTransformer(NSValueTransformer transformer, string name) => named[name] = transformer;
		public static NSValueTransformer GetValueTransformer(string name) => named.TryGetValue(name, out var t) ? t : null;
		public virtual NSObject TransformedValue(NSObject value) => value;
		public virtual NSObject ReverseTransformedValue(NSObject value) => value;
	}

	public class NSFormatter : NSObject
	{
		public NSFormatter() { }
		public NSFormatter(IntPtr handle) : base(handle) { }
		public NSFormatter(NSCoder coder) : base(coder) { }

		public virtual string StringFor(NSObject value) => value?.ToString();
		public virtual bool IsPartialStringValid(string partialString, out string newString, out NSString error)
		{
			newString = partialString;
			error = null;
			return true;
		}
	}

	public class NSNumberFormatter : NSFormatter
	{
		public NSNumberFormatter() { }
		public NSNumberFormatter(IntPtr handle) : base(handle) { }
		public NSNumberFormatter(NSCoder coder) : base(coder) { }
		/// <summary>
		/// AllowsFloats, Minimum and Maximum are only stored and StringFor just calls ToString,
		/// while NSNumberFormatter formats by locale and rejects input outside these limits.
		/// </summary>
		public bool AllowsFloats { get; set; }
		public NSNumber Minimum { get; set; }
		public NSNumber Maximum { get; set; }
	}
}
