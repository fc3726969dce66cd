// Stand-in for the macOS Foundation binding: only the types and members the program calls, each doing the plain
// thing it does on the Mac (key-value coding and observing by reflection, the main thread as a queue, the bundle
// read from Info.plist and en.lproj/Localizable.strings beside the executable). Nothing is drawn.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;

namespace Foundation
{
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface)]
	public class RegisterAttribute : Attribute
	{
		public RegisterAttribute() { }
		public RegisterAttribute(string name) { Name = name; }
		public RegisterAttribute(string name, bool isWrapper) { Name = name; IsWrapper = isWrapper; }
		public string Name { get; set; }
		public bool IsWrapper { get; set; }
	}

	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Constructor | AttributeTargets.Field)]
	public class ExportAttribute : Attribute
	{
		public ExportAttribute() { }
		public ExportAttribute(string selector) { Selector = selector; }
		public string Selector { get; set; }
	}

	[AttributeUsage(AttributeTargets.Method)]
	public class ActionAttribute : ExportAttribute
	{
		public ActionAttribute() { }
		public ActionAttribute(string selector) : base(selector) { }
	}

	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public class OutletAttribute : ExportAttribute
	{
		public OutletAttribute() { }
		public OutletAttribute(string name) : base(name) { }
	}

	public class NSObjectFlag
	{
		public static readonly NSObjectFlag Empty = null;
	}

	public class NSObject : IDisposable
	{
		readonly List<(NSObject Observer, string Key, IntPtr Context)> observers = new List<(NSObject, string, IntPtr)>();
		readonly Dictionary<string, (NSObject Observable, string KeyPath)> bindings = new Dictionary<string, (NSObject, string)>();
		bool disposed;

		public NSObject() { }
		public NSObject(IntPtr handle) { }
		protected NSObject(NSObjectFlag t) { }
		public NSObject(NSCoder coder) { }

		/// <summary>
		/// A fixed non-zero value until disposal, not a native pointer as in Xamarin.Mac.
		/// </summary>
		public virtual IntPtr Handle => disposed ? IntPtr.Zero : (IntPtr)1;

		public virtual string Description => ToString();

		/// <summary>The Objective-C class: here the registered name, else the .NET type's name.</summary>
		public ObjCRuntime.Class Class => new ObjCRuntime.Class(GetType().GetCustomAttribute<RegisterAttribute>(false)?.Name ?? GetType().Name);

		public virtual void AwakeFromNib() { }

		public void InvokeOnMainThread(Action action) => MainThread.Invoke(action);

		public void BeginInvokeOnMainThread(Action action) => MainThread.BeginInvoke(action);

		/// <summary>
		/// Only the disposal check happens here, and no old value is recorded, so observers never
		/// get Old or Prior entries as they would from Foundation.
		/// </summary>
		public virtual void WillChangeValue(string forKey)
		{
			if (disposed)
				throw new ObjectDisposedException(GetType().Name);
		}

		public virtual void DidChangeValue(string forKey)
		{
			if (disposed)
				throw new ObjectDisposedException(GetType().Name);
			// Observers are matched on the exact key string and get a null change dictionary,
			// whereas Foundation passes the change and follows dotted key paths.
			foreach (var o in observers.Where(x => x.Key == forKey).ToList())
				o.Observer.ObserveValue(new NSString(forKey), this, null, o.Context);
		}

		public virtual void AddObserver(NSObject observer, NSString keyPath, NSKeyValueObservingOptions options, IntPtr context)
		{
			// The options are ignored, so Initial does not send an immediate notification as it
			// does in Foundation.
			observers.Add((observer, (string)keyPath, context));
		}

		public virtual void RemoveObserver(NSObject observer, NSString keyPath)
		{
			observers.RemoveAll(x => x.Observer == observer && x.Key == (string)keyPath);
		}

		public virtual void ObserveValue(NSString keyPath, NSObject ofObject, NSDictionary change, IntPtr context) { }

		public virtual void Bind(string binding, NSObject observable, string keyPath, NSDictionary options)
		{
			// The pair is only recorded; unlike Cocoa bindings, the current value is not read into
			// this object and later changes are not observed.
			bindings[binding] = (observable, keyPath);
		}

		/// <summary>Pushes a changed value back through a "value" binding, as a bound control does when the user edits it.</summary>
		protected void UpdateBinding(string binding, NSObject value)
		{
			if (bindings.TryGetValue(binding, out var b))
				b.Observable.SetValueForKeyPath(value, new NSString(b.KeyPath));
		}

		/// <summary>
		/// A key with no matching member throws KeyNotFoundException here, where Foundation raises
		/// NSUnknownKeyException.
		/// </summary>
		public virtual NSObject ValueForKey(NSString key) => FromObject(Kvc.Get(this, (string)key));

		public virtual void SetValueForKey(NSObject value, NSString key) => Kvc.Set(this, (string)key, value);

		public virtual NSObject ValueForKeyPath(NSString keyPath)
		{
			object target = this;
			foreach (var key in ((string)keyPath).Split('.'))
				target = target == null ? null : Kvc.Get(target, key);
			return FromObject(target);
		}

		public virtual void SetValueForKeyPath(NSObject value, NSString keyPath)
		{
			var keys = ((string)keyPath).Split('.');
			object target = this;
			// A null object partway along the path throws here, whereas in Foundation a message to
			// nil makes the whole set do nothing.
			foreach (var key in keys.Take(keys.Length - 1))
				target = Kvc.Get(target, key);
			Kvc.Set(target, keys.Last(), value);
		}

		public static NSObject FromObject(object obj)
		{
			switch (obj)
			{
				case null: return null;
				case NSObject o: return o;
				case string s: return new NSString(s);
				case bool _:
				case int _:
				case long _:
				case double _:
				case float _:
				case decimal _:
				case Enum _:
					return new NSNumber(obj);
				default: return new NSValue(obj);
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			disposed = true;
		}

		public override string ToString() => GetType().Name;
	}

	[Flags]
	public enum NSKeyValueObservingOptions : ulong
	{
		New = 1, Old = 2, Initial = 4, Prior = 8
	}

	/// <summary>Key-value coding over [Export]/[Outlet] members, then members of that name.</summary>
	static class Kvc
	{
		const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy;

		internal static MemberInfo Find(Type type, string key)
		{
			for (var t = type; t != null; t = t.BaseType)
			{
				var members = t.GetMembers(All | BindingFlags.DeclaredOnly).Where(m => m is PropertyInfo || m is FieldInfo || (m is MethodInfo mi && mi.GetParameters().Length == 0 && mi.ReturnType != typeof(void)));
				var member = members.FirstOrDefault(m => m.GetCustomAttribute<ExportAttribute>()?.Selector == key)
					?? members.FirstOrDefault(m => m.Name == key && !(m is MethodInfo));
				if (member != null)
					return member;
			}
			return null;
		}

		internal static object Get(object target, string key)
		{
			switch (Find(target.GetType(), key))
			{
				case PropertyInfo p: return p.GetValue(target);
				case FieldInfo f: return f.GetValue(target);
				case MethodInfo m: return m.Invoke(target, null);
				default: throw new KeyNotFoundException($"{target.GetType().Name} has no key {key}");
			}
		}

		internal static void Set(object target, string key, NSObject value)
		{
			switch (Find(target.GetType(), key))
			{
				case PropertyInfo p: p.SetValue(target, Convert(value, p.PropertyType)); break;
				case FieldInfo f: f.SetValue(target, Convert(value, f.FieldType)); break;
				default: throw new KeyNotFoundException($"{target.GetType().Name} has no settable key {key}");
			}
		}

		internal static object Convert(NSObject value, Type type)
		{
			if (value == null || type.IsInstanceOfType(value))
				return value;
			var raw = value is NSValue v ? v.Value : value.ToString();
			if (type.IsInstanceOfType(raw))
				return raw;
			var target = Nullable.GetUnderlyingType(type) ?? type;
			if (target == typeof(string))
				return raw?.ToString();
			if (target.IsEnum)
				return Enum.Parse(target, raw.ToString());
			if (target == typeof(bool) && raw is string s && int.TryParse(s, out var i))
				return i != 0;
			return System.Convert.ChangeType(raw, target, CultureInfo.InvariantCulture);
		}
	}

	/// <summary>The main thread: a queue that NSApplication.Main runs. Without a running loop, work runs at once.</summary>
	public static class MainThread
	{
		static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
		static volatile bool stopped;
		static int threadId = -1;

		public static bool IsRunning { get; private set; }

		public static bool IsMainThread => !IsRunning || Environment.CurrentManagedThreadId == threadId;

		public static void Invoke(Action action)
		{
			if (IsMainThread)
			{
				action();
				return;
			}
			Exception error = null;
			using (var done = new ManualResetEventSlim())
			{
				if (!queue.TryAdd(() =>
				{
					try { action(); }
					catch (Exception ex) { error = ex; }
					finally { done.Set(); }
				}))
					return;
				done.Wait();
			}
			if (error != null)
				throw new TargetInvocationException(error);
		}

		public static void BeginInvoke(Action action)
		{
			if (!IsRunning)
			{
				action();
				return;
			}
			queue.TryAdd(action);
		}

		/// <summary>Queues the action for the loop, running or not yet started.</summary>
		public static void BeginInvokeWhenRunning(Action action) => queue.TryAdd(action);

		/// <summary>Runs the queued actions on the calling thread until Stop.</summary>
		public static void Run()
		{
			threadId = Environment.CurrentManagedThreadId;
			IsRunning = true;
			SynchronizationContext.SetSynchronizationContext(new MainThreadContext());
			stopped = false;
			while (!stopped)
			{
				if (!queue.TryTake(out var action, 100))
					continue;
				try { action(); }
				catch (Exception ex) { Console.Error.WriteLine("Unhandled exception on the main thread: " + ex); }
			}
			IsRunning = false;
			SynchronizationContext.SetSynchronizationContext(null);
		}

		public static void Stop() => stopped = true;

		class MainThreadContext : SynchronizationContext
		{
			public override void Post(SendOrPostCallback d, object state) => BeginInvoke(() => d(state));
			public override void Send(SendOrPostCallback d, object state) => Invoke(() => d(state));
		}
	}

	public class NSCoder : NSObject { }

	public class NSString : NSObject
	{
		readonly string value;
		public NSString(string str) { value = str; }
		public static implicit operator NSString(string str) => str == null ? null : new NSString(str);
		public static implicit operator string(NSString str) => str?.value;
		public static bool IsNullOrEmpty(NSString str) => string.IsNullOrEmpty(str?.value);
		public override string ToString() => value;
		public override bool Equals(object obj) => obj is NSString s && s.value == value;
		public override int GetHashCode() => value?.GetHashCode() ?? 0;
	}

	/// <summary>A managed value carried as an NSObject.</summary>
	public class NSValue : NSObject
	{
		public NSValue(object value) { Value = value; }
		public object Value { get; }
		public override string ToString() => System.Convert.ToString(Value, CultureInfo.InvariantCulture);
	}

	public class NSNumber : NSValue
	{
		public NSNumber(object value) : base(value) { }
		public bool BoolValue => System.Convert.ToBoolean(Value);
		public int Int32Value => System.Convert.ToInt32(Value);
		public double DoubleValue => System.Convert.ToDouble(Value);
	}

	public class NSDictionary : NSObject
	{
		public Dictionary<object, object> Items { get; } = new Dictionary<object, object>();
	}

	public class NSData : NSObject
	{
		public byte[] Bytes { get; private set; }
		public static NSData FromArray(byte[] buffer) => new NSData { Bytes = buffer };

		/// <summary>
		/// The atomic flag is ignored, and a write failure throws instead of giving false as
		/// Foundation does.
		/// </summary>
		public bool Save(string file, bool auxiliaryFile)
		{
			File.WriteAllBytes(file, Bytes);
			return true;
		}
	}

	public class NSUrl : NSObject
	{
		public NSUrl(string urlString) { AbsoluteString = urlString; }
		public string AbsoluteString { get; }
		public override string ToString() => AbsoluteString;
	}

	public class NSIndexPath : NSObject
	{
		public nint Item { get; private set; }
		public nint Section { get; private set; }
		public static NSIndexPath FromItemSection(nint item, nint section) => new NSIndexPath { Item = item, Section = section };
	}

	public class NSNotification : NSObject
	{
		public NSNotification() { }
		public NSNotification(NSObject obj) { Object = obj; }
		public NSObject Object { get; }
	}

	public class NSNotificationEventArgs : EventArgs
	{
		public NSNotificationEventArgs(NSNotification notification) { Notification = notification; }
		public NSNotification Notification { get; }
	}

	public class NSRunLoop : NSObject
	{
		public static NSRunLoop Main { get; } = new NSRunLoop();
		/// <summary>
		/// Every thread gets the main loop here, whereas Foundation gives each thread its own run
		/// loop.
		/// </summary>
		public static NSRunLoop Current => Main;
	}

	public class NSBundle : NSObject
	{
		public static NSBundle MainBundle { get; } = new NSBundle();

		Dictionary<string, object> info;

		/// <summary>
		/// Both paths are the executable's folder, not the .app bundle and its Contents/Resources
		/// folder as on the Mac.
		/// </summary>
		public string BundlePath => AppContext.BaseDirectory;
		public string ResourcePath => AppContext.BaseDirectory;

		/// <summary>Reads a key of Info.plist beside the executable.</summary>
		public NSObject ObjectForInfoDictionary(string key)
		{
			if (info == null)
			{
				var path = Path.Combine(AppContext.BaseDirectory, "Info.plist");
				info = File.Exists(path) && Claunia.PropertyList.PropertyListParser.Parse(new FileInfo(path)) is Claunia.PropertyList.NSDictionary d
					? d.ToDictionary(x => x.Key, x => x.Value.ToObject())
					: new Dictionary<string, object>();
			}
			return info.TryGetValue(key, out var value) ? FromObject(value) : null;
		}

		/// <summary>
		/// Always a new empty dictionary, unlike the Mac, where it holds the Info.plist contents;
		/// only ObjectForInfoDictionary reads that file here.
		/// </summary>
		public NSDictionary InfoDictionary => new NSDictionary();

		readonly Lazy<Dictionary<string, string>> strings = new Lazy<Dictionary<string, string>>(() =>
		{
			var table = new Dictionary<string, string>();
			var path = Path.Combine(AppContext.BaseDirectory, "en.lproj", "Localizable.strings");
			if (File.Exists(path))
				foreach (Match m in Regex.Matches(File.ReadAllText(path), @"""((?:[^""\\]|\\.)*)""\s*=\s*""((?:[^""\\]|\\.)*)""\s*;"))
					table[Regex.Unescape(m.Groups[1].Value)] = Regex.Unescape(m.Groups[2].Value);
			return table;
		});

		/// <summary>Looks the key up in en.lproj/Localizable.strings beside the executable, read once; a key that is
		/// not there comes back itself (or the value given).</summary>
		public string LocalizedString(string key, string comment) => LocalizedString(key, null, null);
		/// <summary>
		/// The table name is ignored, so every lookup uses Localizable.strings rather than the
		/// named table.
		/// </summary>
		public string LocalizedString(string key, string value, string table) =>
			key != null && strings.Value.TryGetValue(key, out var text) ? text : string.IsNullOrEmpty(value) ? key : value;

		/// <summary>
		/// The path is built whether or not the file exists, whereas the Mac returns null for a
		/// missing resource.
		/// </summary>
		public string PathForResource(string name, string ofType) => Path.Combine(AppContext.BaseDirectory, ofType == null ? name : name + "." + ofType);
	}

	public enum NSSearchPathDirectory : ulong
	{
		ApplicationDirectory = 1, LibraryDirectory = 5, UserDirectory = 7, DocumentDirectory = 9, ApplicationSupportDirectory = 14, CachesDirectory = 13
	}

	[Flags]
	public enum NSSearchPathDomain : ulong
	{
		None = 0, User = 1, Local = 2, Network = 4, System = 8, All = 0xffff
	}

	public static class NSSearchPath
	{
		/// <summary>The macOS folders; the user domain lies under the home folder, the local one under the root.</summary>
		public static string[] GetDirectories(NSSearchPathDirectory directory, NSSearchPathDomain domainMask, bool expandTilde = true)
		{
			var result = new List<string>();
			var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
			foreach (var (domain, root) in new[] { (NSSearchPathDomain.User, home), (NSSearchPathDomain.Local, "/"), (NSSearchPathDomain.System, "/System") })
			{
				if (!domainMask.HasFlag(domain))
					continue;
				switch (directory)
				{
					case NSSearchPathDirectory.LibraryDirectory: result.Add(Path.Combine(root, "Library")); break;
					case NSSearchPathDirectory.ApplicationSupportDirectory: result.Add(Path.Combine(root, "Library", "Application Support")); break;
					case NSSearchPathDirectory.CachesDirectory: result.Add(Path.Combine(root, "Library", "Caches")); break;
					case NSSearchPathDirectory.ApplicationDirectory: result.Add(Path.Combine(root, "Applications")); break;
					case NSSearchPathDirectory.DocumentDirectory: if (domain == NSSearchPathDomain.User) result.Add(Path.Combine(root, "Documents")); break;
					case NSSearchPathDirectory.UserDirectory: if (domain == NSSearchPathDomain.Local) result.Add(Path.GetDirectoryName(home.TrimEnd('/')) ?? "/"); break;
				}
			}
			return result.ToArray();
		}
	}

	public class NSUserNotification : NSObject
	{
		public string Title { get; set; }
		public string InformativeText { get; set; }
	}

	public class NSUserNotificationCenter : NSObject
	{
		public static NSUserNotificationCenter DefaultUserNotificationCenter { get; } = new NSUserNotificationCenter();

		public void DeliverNotification(NSUserNotification notification) => Screen.Print($"notification: {notification.Title}: {notification.InformativeText}");

		/// <summary>
		/// Does nothing, whereas the Mac removes the notification from the delivered list.
		/// </summary>
		public void RemoveDeliveredNotification(NSUserNotification notification) { }
	}

	/// <summary>What a user would see, one line each, on standard output.</summary>
	public static class Screen
	{
		static readonly object sync = new object();

		public static event Action<string> Printed;

		public static void Print(string line)
		{
			lock (sync)
			{
				Console.Out.WriteLine(line);
				Console.Out.Flush();
			}
			Printed?.Invoke(line);
		}
	}
}
