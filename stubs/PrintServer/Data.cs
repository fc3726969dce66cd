// Stands in for the print server: the data it holds in memory (loaded from the seed file) and the
// work it does on it (logins, held jobs, printing with charges, questions, projects).
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace PrintServer;

// Credit: Balance. Quota: Limit pages, Counter pages used. Cost center: Limit budget (0 = none), Counter spent.
class Account { public string Name, Reference, Type; public double Balance, Limit, Counter; public int MinCredit, DenyAccess; }
class User { public int Id; public string Username, Fullname, Email, Lang, Password, Pin, Card; public bool ForceBW, ForceDuplex; public List<Account> Accounts = new(); public List<int> Favorites = new(); }
class Queue { public int Id; public string Name, Type; public bool Project, PaymentAccount; public JsonArray Script; }
class Project { public int Id; public bool Active = true; public string Code, Name, Description; }
class Seed { public JsonObject Config; public double MonoPrice, ColorPrice, NewUserCredit; public List<User> Users; public List<Queue> Queues; public List<Project> Projects; }
class Token { public User User; }
class Job
{
	public int Id, QueueId, Pages, ColorPages, Copies = 1, Paper = 5, OwnerId;
	public string Name, Submitter, OwnerName, Etag, PrintOwner, PrintAccount;
	public DateTime Created;
	public double Price;
	public int? PrintProject;
	public JsonObject Answers;
}
record Limits(double? Price, int MinCredit, int DenyAccess, int? Total);

class ApiError(int status, string text) : Exception(text) { public int Status = status; }

static class Store
{
	public static readonly object Gate = new();
	public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { IncludeFields = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
	public static Seed Data;
	public static readonly List<Job> Jobs = new();
	// while set, every request is answered 503 Service Unavailable, as a busy server does
	public static volatile bool Busy;
	// tokens carry their user and expiry, signed with a key drawn from the seed, so they stay good across a restart
	static byte[] tokenKey;
	static int nextJob = 1, nextSession = 1;

	public static void Load(string path)
	{
		var text = File.ReadAllText(path);
		Data = JsonSerializer.Deserialize<Seed>(text, Json);
		tokenKey = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text));
	}

	static string Sign(string body) => Convert.ToHexString(HMACSHA256.HashData(tokenKey, System.Text.Encoding.UTF8.GetBytes(body))).ToLowerInvariant();

	static bool On(string key) => Data.Config[key]?["enabled"]?.GetValue<bool>() == true;
	public static bool CreditOn => On("credit");
	public static bool QuotaOn => On("quota");
	static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
	public static User FindUser(string name) => Data.Users.FirstOrDefault(u => Same(u.Username, name));
	public static User UserById(int id) => Data.Users.FirstOrDefault(u => u.Id == id) ?? throw new ApiError(404, $"User {id} not found");
	static Queue QueueOf(Job j) => Data.Queues.First(q => q.Id == j.QueueId);

	/// <summary>The token's user, or null when it is not one this server signed or it has expired.</summary>
	public static Token CheckToken(string token)
	{
		var parts = token.Split('.');
		if (parts.Length != 3 || Sign(parts[0] + "." + parts[1]) != parts[2] || DateTimeOffset.FromUnixTimeSeconds(long.Parse(parts[1])) <= DateTimeOffset.UtcNow)
			return null;
		var user = Data.Users.FirstOrDefault(u => u.Id.ToString() == parts[0]);
		return user == null && parts[0] != "-" ? null : new Token { User = user };
	}

	public static object IssueToken(JsonNode b)
	{
		string grant = (string)b?["grant_type"];
		User user = grant switch
		{
			"client_credentials" => null,
			"trusted_user" => FindUser((string)b["username"]) ?? throw new ApiError(401, "Unknown user"),
			"login_info" => CheckLogin(b["login_info"] ?? throw new ApiError(400, "login_info is missing")),
			_ => throw new ApiError(400, $"Unsupported grant_type '{grant}'")
		};
		var body = (user?.Id.ToString() ?? "-") + "." + DateTimeOffset.UtcNow.AddSeconds(3600).ToUnixTimeSeconds();
		var token = body + "." + Sign(body);
		return new { access_token = token, token_type = "Bearer", expires_in = 3600, scope = (string)b["scope"] ?? "" };
	}

	static User CheckLogin(JsonNode li)
	{
		string S(string key) => (string)li[key];
		User u = (int?)li["type"] switch
		{
			3 => Data.Users.FirstOrDefault(x => x.Password != null && Same(x.Username, S("user")) && x.Password == S("pwd")),
			2 => Data.Users.FirstOrDefault(x => x.Pin != null && x.Pin == S("pin")),
			1 => Data.Users.FirstOrDefault(x => x.Card != null && Same(x.Card, S("card"))),
			_ => throw new ApiError(400, "Unknown login_info type")
		};
		return u ?? throw new ApiError(401, "Invalid credentials");
	}

	public static User CreateUser(string username, string fullname)
	{
		if (string.IsNullOrWhiteSpace(username)) throw new ApiError(400, "username is missing");
		if (FindUser(username) != null) throw new ApiError(409, $"User {username} already exists");
		int id = Data.Users.Max(u => u.Id) + 1;
		if (id == 4) id++; // jobs owned by id 4 are shown to every logged-in user (client's JobManager.RefreshJobs)
		var u = new User { Id = id, Username = username, Fullname = fullname ?? username, Lang = (string)Data.Config["locale"]?["lang"] ?? "en" };
		if (Data.NewUserCredit > 0) u.Accounts.Add(new Account { Name = "Credit", Reference = "credit", Type = "credit", Balance = Data.NewUserCredit });
		Data.Users.Add(u);
		return u;
	}

	public static object UserJson(User u) => new
	{
		u.Id, u.Username, u.Fullname, u.Email, u.Lang,
		policies = new { forceBW = u.ForceBW, forceDuplex = u.ForceDuplex },
		hasQuotaEnabled = QuotaOn && u.Accounts.Any(a => a.Type != "credit"),
		hasCreditEnabled = CreditOn && u.Accounts.Any(a => a.Type == "credit"),
		credit = u.Accounts.FirstOrDefault(a => a.Type == "credit")?.Balance ?? 0
	};

	public static object UsersList(string query, int start, int limit) => new
	{
		users = Data.Users.Where(u => string.IsNullOrEmpty(query) || u.Username.Contains(query, StringComparison.OrdinalIgnoreCase)
				|| (u.Fullname ?? "").Contains(query, StringComparison.OrdinalIgnoreCase))
			.OrderBy(u => u.Username).Skip(start).Take(limit).Select(UserJson)
	};

	public static object AccountsJson(User u) => new
	{
		credit = new { enabled = CreditOn },
		quota = new { enabled = QuotaOn },
		accounts = u.Accounts.Where(a => a.Type == "credit" ? CreditOn : QuotaOn).Select(a => new
		{
			a.Name, a.Reference, a.Type, a.MinCredit, rechargeProviders = Array.Empty<object>(),
			limits = a.Type == "credit" ? new Limits(a.Balance, a.MinCredit, 0, null)
				: a.Type == "quota" ? new Limits(null, 0, a.DenyAccess, (int)(a.Limit - a.Counter))
				: a.Limit > 0 ? new Limits(a.Limit - a.Counter, 0, a.DenyAccess, null) : null
		})
	};

	public static object QuotaJson(User u)
	{
		var from = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
		return new
		{
			quotas = u.Accounts.Where(a => a.Type == "quota").Select((a, i) => new
			{
				id = i + 1, counterValue = a.Counter, counterLimit = a.Limit, a.Name, validFrom = from, validTill = from.AddMonths(1),
				counter = 1, totalBoost = 0, period = 3, denyAccess = (a.DenyAccess & 1) != 0, warningLevel = 0.9, target = 0, quotaGroupId = 0
			})
		};
	}

	public static object SessionJson(string username)
	{
		var a = FindUser(username)?.Accounts.FirstOrDefault(x => x.Type == "credit" && x.Reference == "externalAccount")
			?? throw new ApiError(404, $"No external account for {username}");
		return new { id = nextSession++, balance = new { amount = a.Balance } };
	}

	// counterPrice: [0] mono page, [1] colour page, [paper] processing price per sheet of that paper (none here).
	public static object PriceList() => new { counterPrice = new double[22].Select((_, i) => i == 0 ? Data.MonoPrice : i == 1 ? Data.ColorPrice : 0), version = 1 };

	public static object QueueJson(Queue q) => new { q.Id, q.Name, q.Type, client = new { interaction = new { project = q.Project, paymentAccount = q.PaymentAccount } } };

	public static object ProjectsJson(User u, int limit, string query)
	{
		var list = Data.Projects.Where(p => p.Active && Matches(p, query))
			.OrderByDescending(p => u?.Favorites.Contains(p.Id) == true).ThenBy(p => p.Code).Take(limit)
			.Select(p => ProjectJson(p, u)).ToList();
		return new { projects = list, count = list.Count };
	}

	public static object ProjectJson(Project p, User u) => new { p.Id, active = p.Active, p.Code, p.Name, p.Description, favorite = u?.Favorites.Contains(p.Id) == true };

	// query: code=~'x', name=^'x', "code=~'x' or name=~'x'" (~ contains, ^ starts with, '' is a quote)
	static bool Matches(Project p, string query)
	{
		if (string.IsNullOrEmpty(query)) return true;
		var terms = Regex.Matches(query, @"(code|name)\s*=?\s*([~^])\s*'((?:[^']|'')*)'");
		if (terms.Count == 0) throw new ApiError(400, $"Cannot read query {query}");
		return terms.Any(m =>
		{
			var value = (m.Groups[1].Value == "code" ? p.Code : p.Name) ?? "";
			var s = m.Groups[3].Value.Replace("''", "'");
			return m.Groups[2].Value == "^" ? value.StartsWith(s, StringComparison.OrdinalIgnoreCase) : value.Contains(s, StringComparison.OrdinalIgnoreCase);
		});
	}

	public static object SetFavorite(User u, int id, bool favorite)
	{
		var p = Data.Projects.FirstOrDefault(x => x.Id == id) ?? throw new ApiError(404, $"Project {id} not found");
		u.Favorites.Remove(id);
		if (favorite) u.Favorites.Add(id);
		return ProjectJson(p, u);
	}

	public static Job AddJob(string user, int queueId, string name, int pages, int colorPages)
	{
		var u = FindUser(user) ?? throw new ApiError(404, $"No user {user} (the client creates its user when it connects)");
		if (!Data.Queues.Any(q => q.Id == queueId)) throw new ApiError(404, $"No queue {queueId}");
		colorPages = Math.Clamp(colorPages, 0, pages);
		var j = new Job
		{
			Id = nextJob++, Name = name, Submitter = u.Username, OwnerId = u.Id, OwnerName = u.Username, QueueId = queueId,
			Pages = pages, ColorPages = colorPages, Created = DateTime.Now, Etag = Guid.NewGuid().ToString("N")[..12]
		};
		j.Price = Math.Round(((pages - colorPages) * Data.MonoPrice + colorPages * Data.ColorPrice) * j.Copies, 4);
		Jobs.Add(j);
		return j;
	}

	public static object JobsJson(string submitter)
	{
		var list = Jobs.Where(j => Same(j.Submitter, submitter)).Select(j => new
		{
			j.Id, j.Name, dateTime = j.Created, priceRange = new { min = j.Price, max = j.Price }, duplex = false, color = j.ColorPages > 0,
			pageCount = j.Pages, colorCount = j.ColorPages, j.Copies, j.Paper, dataSize = j.Pages * 24576, state = "paused",
			owner = new { id = j.OwnerId, name = j.OwnerName }, queueID = j.QueueId, etag = j.Etag
		}).ToList();
		return new { jobs = list, count = list.Count };
	}

	public static int DeleteJobs(IEnumerable<int> ids)
	{
		var set = ids.ToHashSet();
		return Jobs.RemoveAll(j => set.Contains(j.Id));
	}

	// Prints the jobs, or leaves held and returns the next question of those whose queue has a script.
	public static object Process(IEnumerable<int> ids, string owner, int? projectId, string account)
	{
		var scripts = new List<object>();
		foreach (var j in ids.Select(id => Jobs.FirstOrDefault(x => x.Id == id)).Where(j => j != null).ToList())
		{
			(j.PrintOwner, j.PrintProject, j.PrintAccount) = (owner, projectId, account);
			Resolve(j);
			if (NextScript(j) is object next) scripts.Add(next);
			else PrintOne(j);
		}
		return new { scripts, count = scripts.Count };
	}

	public static object Answer(int id, JsonObject answers)
	{
		var j = Jobs.FirstOrDefault(x => x.Id == id) ?? throw new ApiError(404, $"Job {id} not found");
		foreach (var question in (QueueOf(j).Script ?? new JsonArray()).Where(q => Get(answers, q["id"]) != null))
			foreach (var f in question["fields"].AsArray())
			{
				var v = Get(Get(answers, question["id"]) as JsonObject, f["id"]);
				bool empty = v == null || v.ToString() == "";
				int type = (int)f["type"];
				if (empty && (type == 500 || type == 501) && (int?)f["emptyAllowed"] != 1) throw new ApiError(400, $"'{f["name"]}' must be filled in");
				if (!empty && type == 501 && !f["items"].AsArray().Any(i => i["value"]?.ToString() == v.ToString())) throw new ApiError(400, $"'{v}' is not a choice of '{f["name"]}'");
			}
		j.Answers ??= new JsonObject();
		foreach (var kv in answers)
			j.Answers[kv.Key] = kv.Value?.DeepClone();
		Resolve(j);
		if (NextScript(j) is object next)
			return new { scripts = new[] { next }, count = 1 };
		PrintOne(j);
		return new { scripts = Array.Empty<object>(), count = 0 };
	}

	// A queue's questions are asked one at a time, in order: a script of the first one the job holds no answer to.
	static object NextScript(Job j) => QueueOf(j).Script?.FirstOrDefault(q => Get(j.Answers, q["id"]) == null) is JsonNode q
		? new { jobId = j.Id, fieldSets = new JsonArray(q.DeepClone()) } : null;

	static JsonNode Get(JsonObject o, JsonNode key) => o?.FirstOrDefault(kv => Same(kv.Key, key?.ToString())).Value;

	static (User, Project, Account) Resolve(Job j)
	{
		var u = FindUser(j.PrintOwner ?? j.OwnerName) ?? throw new ApiError(400, $"Unknown user {j.PrintOwner}");
		Project p = null;
		if (j.PrintProject is int pid && pid != 0)
			p = Data.Projects.FirstOrDefault(x => x.Id == pid && x.Active) ?? throw new ApiError(400, $"Unknown project {pid}");
		else if (QueueOf(j).Project && On("projects") && Data.Config["projects"]?["allowNoProject"]?.GetValue<bool>() != true)
			throw new ApiError(400, "The queue needs a project");
		var a = j.PrintAccount == null
			? u.Accounts.FirstOrDefault(x => x.Type == "credit" && CreditOn) ?? u.Accounts.FirstOrDefault(x => x.Type != "credit" && QuotaOn)
			: u.Accounts.FirstOrDefault(x => x.Reference == j.PrintAccount) ?? throw new ApiError(400, $"Unknown account {j.PrintAccount}");
		int pages = j.Pages * j.Copies;
		bool deny = a != null && (a.DenyAccess & 1) != 0;
		if (a?.Type == "credit" && a.Balance - j.Price < a.MinCredit) throw new ApiError(400, "Not enough credit");
		if (a?.Type == "quota" && deny && a.Counter + pages > a.Limit) throw new ApiError(400, "Quota exceeded");
		if (a?.Type == "costCenter" && deny && a.Limit > 0 && a.Counter + j.Price > a.Limit) throw new ApiError(400, "Cost center budget exceeded");
		return (u, p, a);
	}

	static void PrintOne(Job j)
	{
		var (u, p, a) = Resolve(j);
		if (a?.Type == "credit") a.Balance = Math.Round(a.Balance - j.Price, 4);
		else if (a?.Type == "quota") a.Counter += j.Pages * j.Copies;
		else if (a != null) a.Counter = Math.Round(a.Counter + j.Price, 4);
		Jobs.Remove(j);
		Console.WriteLine($"printed job {j.Id} '{j.Name}' for {u.Username}: {j.Pages * j.Copies} pages, price {j.Price}, account {a?.Reference ?? "-"}"
			+ (p != null ? $", project {p.Code}" : "") + (j.Answers != null ? $", answers {j.Answers.ToJsonString()}" : ""));
	}

	public static string Balances(string user) => string.Join("\n", Data.Users.Where(u => user == null || Same(u.Username, user)).Select(u =>
		$"{u.Id} {u.Username}: " + string.Join("; ", u.Accounts.Select(a => $"{a.Reference} ({a.Type}) " + (a.Type == "credit" ? $"balance {a.Balance}"
			: a.Type == "quota" ? $"{a.Counter}/{a.Limit} pages" : $"spent {a.Counter}" + (a.Limit > 0 ? $"/{a.Limit}" : ""))))));
}
