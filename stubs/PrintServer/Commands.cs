// Stands in for the print server's operator side: a person drives it from standard input, one
// command a line (put a held job in, send the client packets, list jobs and balances, mute heartbeats, set the reported version and options, answer as a busy server).
using System.Text.Json;

namespace PrintServer;

static class Commands
{
	const string Help = "commands: job <user> <queueId> [name] [pages] [colorPages] | settings | resources <user> | "
		+ "popup <user> <type 1-4> <title> <text...> | jobs | balances [user] | mute | unmute | version <v> | option <quota|credit|projects> <on|off> | busy <on|off> | quit";

	public static void Run(Action quit)
	{
		string line;
		while ((line = Console.ReadLine()) != null)
		{
			var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
			if (a.Length == 0) continue;
			try { Console.WriteLine(Do(a, quit)); }
			catch (Exception e) { Console.WriteLine("error: " + e.Message); }
		}
	}

	static string Sent(bool ok, string what, string user) => ok ? $"{what} sent to {user}" : $"{what} not sent: no keep-alive seen from {user}";

	static string Do(string[] a, Action quit)
	{
		switch (a[0])
		{
			case "job" when a.Length >= 3:
				Job j;
				lock (Store.Gate) j = Store.AddJob(a[1], int.Parse(a[2]), a.Length > 3 ? a[3] : "Document", a.Length > 4 ? int.Parse(a[4]) : 1, a.Length > 5 ? int.Parse(a[5]) : 0);
				return $"held job {j.Id} '{j.Name}' for {j.Submitter} on queue {j.QueueId}, {j.Pages} pages, price {j.Price}; "
					+ Sent(Udp.SendTo(a[1], Udp.RefreshJobs), "RefreshJobs", a[1]);
			case "settings":
				return $"SettingsUpdated sent to {Udp.SendAll(Udp.SettingsUpdated)} sender(s)";
			case "resources" when a.Length >= 2:
				return Sent(Udp.SendTo(a[1], Udp.ResourcesUpdated), "ResourcesUpdated", a[1]);
			case "popup" when a.Length >= 5:
				var popup = JsonSerializer.Serialize(new { type = int.Parse(a[2]), title = a[3], text = string.Join(' ', a[4..]), uuid = Guid.NewGuid().ToString() });
				return Sent(Udp.SendTo(a[1], Udp.PopupAction, popup), "PopupAction " + popup, a[1]);
			case "jobs":
				lock (Store.Gate)
					return Store.Jobs.Count == 0 ? "no held jobs" : string.Join("\n", Store.Jobs.Select(x =>
						$"{x.Id} '{x.Name}' submitter {x.Submitter} owner {x.OwnerId} queue {x.QueueId} {x.Pages} pages price {x.Price}" + (x.Answers != null ? " answered" : "")));
			case "balances":
				lock (Store.Gate) return Store.Balances(a.Length > 1 ? a[1] : null);
			case "mute":
				Udp.Muted = true;
				return "keep-alives are no longer answered";
			case "unmute":
				Udp.Muted = false;
				return "keep-alives are answered again; known senders: " + Udp.Known();
			case "version" when a.Length >= 2:
				lock (Store.Gate) Store.Data.Config["version"] = a[1];
				return "server/config now reports version " + a[1];
			case "option" when a.Length >= 3:
				lock (Store.Gate) Store.Data.Config[a[1]]["enabled"] = a[2] == "on";
				return $"server/config now reports {a[1]} " + (a[2] == "on" ? "enabled" : "disabled");
			case "busy" when a.Length >= 2:
				Store.Busy = a[1] == "on";
				return Store.Busy ? "every request is now answered 503 Service Unavailable" : "requests are served again";
			case "quit":
				quit();
				return "stopping";
			default:
				return Help;
		}
	}
}
