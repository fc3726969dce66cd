// Test helper: starts the stand-in print server on a free loopback port, gives the program a home folder of its own
// and a settings plist that points at the server, and lets a test drive the server's standard input.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using FennoNo.SmartJobManager.Library;

namespace SmartJobManager.Tests
{
	public sealed class TestServer
	{
		static TestServer instance;
		readonly Process process;
		readonly BlockingCollection<string> output = new BlockingCollection<string>();

		public int Port { get; }

		/// <summary>A loopback address of this run's own, so that another run's server may hold UDP 11112 beside it.</summary>
		public string Address { get; } = "127.0.0." + (2 + Environment.ProcessId % 250);

		[ModuleInitializer]
		internal static void GiveTheProgramItsOwnHome()
		{
			var home = Path.Combine(Path.GetTempPath(), "sjm-tests-" + Environment.ProcessId);
			Directory.CreateDirectory(home);
			Environment.SetEnvironmentVariable("HOME", home);
		}

		TestServer()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			Port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			var dll = typeof(TestServer).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "PrintServer").Value;
			process = Process.Start(new ProcessStartInfo("dotnet") { ArgumentList = { dll, Port.ToString(), Path.Combine(Path.GetDirectoryName(dll), "seed.json"), Address }, RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false });
			process.OutputDataReceived += (s, e) => { if (e.Data != null) output.Add(e.Data); };
			process.BeginOutputReadLine();
			AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { process.Kill(); } catch { } };
			for (var i = 0; i < 200 && !Listening(); i++)
				Thread.Sleep(100);
			UseSettings();
		}

		/// <summary>The server, started once for the whole run.</summary>
		public static TestServer Instance => instance ??= new TestServer();

		bool Listening()
		{
			try { using (new TcpClient(Address, Port)) return true; }
			catch (SocketException) { return false; }
		}

		/// <summary>Writes the user's settings plist for this server and makes the program read it again.</summary>
		public void UseSettings(int authenticationType = 1, string loginTypes = "puc", int rememberMe = 1)
		{
			var folder = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "Library", "Preferences");
			Directory.CreateDirectory(folder);
			File.WriteAllText(Path.Combine(folder, "cz.fennono.velrenia.settings.plist"), $@"<?xml version=""1.0"" encoding=""UTF-8""?>
<plist version=""1.0""><dict>
<key>SetupFennoNoAddress</key><string>{Address}</string><key>SetupPort</key><integer>{Port}</integer>
<key>RememberMe</key><integer>{rememberMe}</integer><key>AlterServer</key><integer>0</integer>
<key>AlterServerCsvFile</key><string></string><key>SetupSsl</key><integer>0</integer>
<key>SetupLoginType</key><string>{loginTypes}</string><key>SetupAuthenticationType</key><integer>{authenticationType}</integer>
</dict></plist>");
			typeof(UniversalSettings).GetField("_loadedSettings", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
		}

		/// <summary>Sends one command to the server and answers its reply line.</summary>
		public string Command(string line)
		{
			Drain();
			process.StandardInput.WriteLine(line);
			return WaitFor(l => !l.StartsWith("udp ") && !System.Text.RegularExpressions.Regex.IsMatch(l, @"^\d\d:\d\d:\d\d "));
		}

		/// <summary>The next line the server prints that matches, or null after the timeout.</summary>
		public string WaitFor(Func<string, bool> match, int seconds = 15) => TestApp.Next(output, match, seconds);

		public void Drain()
		{
			while (output.TryTake(out _)) { }
		}
	}
}
