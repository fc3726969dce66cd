// Test helper: runs the program once for the whole test run, as MainClass does (NSApplication.Main on a thread of its
// own playing the main thread), acts as the user's hand on it and watches what it prints.
using System.Collections.Concurrent;
using AppKit;
using Foundation;

namespace SmartJobManager.Tests
{
	public sealed class TestApp
	{
		static TestApp instance;
		readonly BlockingCollection<string> printed = new BlockingCollection<string>();

		TestApp()
		{
			Screen.Printed += printed.Add;
			new Thread(() => NSApplication.Main(new string[0])) { IsBackground = true, Name = "Main" }.Start();
			for (var i = 0; i < 300 && NSApplication.SharedApplication.Delegate == null; i++)
				Thread.Sleep(50);
			Run(() => { });
		}

		/// <summary>The program, started once against the test server.</summary>
		public static TestApp Instance
		{
			get
			{
				_ = TestServer.Instance;
				return instance ??= new TestApp();
			}
		}

		/// <summary>Runs the action on the main thread and waits for it.</summary>
		public void Run(Action action) => MainThread.Invoke(action);

		/// <summary>Runs the function on the main thread and answers its result.</summary>
		public T Get<T>(Func<T> function)
		{
			T result = default;
			MainThread.Invoke(() => result = function());
			return result;
		}

		/// <summary>One line of the user's hand (icon, click, type, select, check, show), on the main thread.</summary>
		public void Do(string command) => Run(() => Hand.Do(command));

		/// <summary>Forgets what was printed so far.</summary>
		public void Drain()
		{
			while (printed.TryTake(out _)) { }
		}

		/// <summary>The next printed line that matches, or null after the timeout.</summary>
		public string WaitFor(Func<string, bool> match, int seconds = 15) => Next(printed, match, seconds);

		/// <summary>Takes lines until one matches; null when the time runs out first. The test server's output is read the same way.</summary>
		internal static string Next(BlockingCollection<string> lines, Func<string, bool> match, int seconds)
		{
			var until = DateTime.UtcNow.AddSeconds(seconds);
			while (lines.TryTake(out var line, until - DateTime.UtcNow > TimeSpan.Zero ? until - DateTime.UtcNow : TimeSpan.Zero))
			{
				if (match(line))
					return line;
			}
			return null;
		}

		public string WaitFor(string line, int seconds = 15) => WaitFor(l => l == line, seconds);

		/// <summary>The lines `show` prints for what is on screen now.</summary>
		public List<string> Show()
		{
			Drain();
			var lines = new List<string>();
			Action<string> add = lines.Add;
			Screen.Printed += add;
			Do("show");
			Screen.Printed -= add;
			return lines;
		}

		/// <summary>Waits until the condition holds, checking it on the main thread.</summary>
		public bool Until(Func<bool> condition, int seconds = 15)
		{
			var until = DateTime.UtcNow.AddSeconds(seconds);
			while (DateTime.UtcNow < until)
			{
				if (Get(condition))
					return true;
				Thread.Sleep(50);
			}
			return false;
		}
	}
}
