// Stands in for the print server: HTTPS REST API under /api/v2 and /api/v3 on 127.0.0.1 with a
// self-signed certificate made at start, the UDP service on 127.0.0.1:11112, and operator commands
// on standard input. Usage: PrintServer <httpsPort> [seedFile] [loopbackAddress]
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using PrintServer;

if (args.Length < 1 || !int.TryParse(args[0], out var port))
{
	Console.Error.WriteLine("usage: PrintServer <httpsPort> [seedFile] [loopbackAddress]");
	return 2;
}
var seedFile = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "seed.json");
// another loopback address (127.0.0.2, ...) lets a second server run beside one on 127.0.0.1
var address = args.Length > 2 ? IPAddress.Parse(args[2]) : IPAddress.Loopback;
Store.Load(seedFile);
Udp.Start(address);

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k => k.Listen(address, port, l => l.UseHttps(MakeCertificate())));
var app = builder.Build();

// Logs each request on one line, checks the bearer token, and turns errors into the server's error body.
app.Use(async (ctx, next) =>
{
	var path = ctx.Request.Path.Value ?? "";
	try
	{
		if (Store.Busy) throw new ApiError(503, "The server is busy");
		if (!path.EndsWith("/auth/token"))
		{
			var auth = ctx.Request.Headers.Authorization.ToString();
			var key = auth.StartsWith("Bearer ") ? auth[7..] : "";
			lock (Store.Gate)
			{
				if (Store.CheckToken(key) is Token t) ctx.Items["token"] = t;
			}
			if (!ctx.Items.ContainsKey("token")) throw new ApiError(401, "Missing, unknown or expired access token");
		}
		await next();
	}
	catch (Exception e) when (!ctx.Response.HasStarted)
	{
		int status = e is ApiError api ? api.Status : e is JsonException or InvalidOperationException or FormatException or BadHttpRequestException ? 400 : 500;
		ctx.Response.StatusCode = status;
		await ctx.Response.WriteAsJsonAsync(new { code = status, error = ReasonPhrase(status), message = e.Message, description = e.Message });
	}
	Console.WriteLine($"{DateTime.Now:HH:mm:ss} {ctx.Request.Method} {path}{ctx.Request.QueryString} -> {ctx.Response.StatusCode}");
});

foreach (var g in new[] { app.MapGroup("/api/v2"), app.MapGroup("/api/v3") })
{
	g.MapPost("/auth/token", async (HttpRequest r) => Reply(Store.IssueToken, await Body(r)));
	g.MapGet("/server/config", () => Reply(_ => Store.Data.Config));
	g.MapGet("/queues", () => Reply(_ => new { queues = Store.Data.Queues.Select(Store.QueueJson), count = Store.Data.Queues.Count }));
	g.MapGet("/users/find", (HttpRequest r) => Reply(_ =>
		new { users = new[] { Store.UserJson(Store.FindUser(r.Query["username"]) ?? throw new ApiError(404, $"User {r.Query["username"]} not found")) } }));
	g.MapPost("/users", async (HttpRequest r) => Reply(b => Store.UserJson(Store.CreateUser((string)b?["username"], (string)b?["fullname"])), await Body(r)));
	g.MapGet("/users/me", (HttpContext c) => Reply(_ => Store.UserJson(TokenUser(c))));
	g.MapGet("/queues/udt:sjm/users", (HttpRequest r) => Reply(_ => Store.UsersList(r.Query["query"], Int(r, "start", 0), Int(r, "limit", 100))));
	g.MapGet("/users/{id:int}/accounts", (int id) => Reply(_ => Store.AccountsJson(Store.UserById(id))));
	g.MapGet("/users/{id:int}/accounts/quota/balance", (int id) => Reply(_ => Store.QuotaJson(Store.UserById(id))));
	g.MapPost("/accounts/externalAccount/sessions", async (HttpRequest r) => Reply(b => Store.SessionJson((string)b?["username"]), await Body(r)));
	g.MapGet("/priceList", (HttpRequest r) => Reply(_ => { Store.UserById(Int(r, "userId", 0)); return Store.PriceList(); }));
	g.MapGet("/jobs/paused", (HttpRequest r) => Reply(_ => Store.JobsJson(r.Query["submitter"])));
	g.MapPost("/jobs/process", async (HttpRequest r) => Reply(b => Store.Process(b["jobsIds"].AsArray().Select(x => (int)x),
		(string)b["owner"], (int?)b["projectId"], (string)b["account"]), await Body(r)));
	// A job no longer held (deleted or printed meanwhile) answers 205 Reset Content: the client resets it.
	g.MapPost("/jobs/{id:int}/script", async (int id, HttpRequest r) =>
	{
		var b = await Body(r);
		lock (Store.Gate) if (!Store.Jobs.Any(j => j.Id == id)) return Results.StatusCode(205);
		return Reply(x => Store.Answer(id, x.AsObject()), b);
	});
	g.MapPost("/jobs/delete", async (HttpRequest r) => Reply(b => new { count = Store.DeleteJobs(b.AsArray().Select(x => (int)x)) }, await Body(r)));
	g.MapGet("/projects", (HttpContext c) => Reply(_ => Store.ProjectsJson((c.Items["token"] as Token)?.User, Int(c.Request, "limit", 100), c.Request.Query["query"])));
	g.MapPatch("/projects/{id:int}", async (int id, HttpContext c) => Reply(b => Store.SetFavorite(TokenUser(c), id, (bool)b["favorite"]), await Body(c.Request)));
}

app.Lifetime.ApplicationStarted.Register(() =>
{
	Console.WriteLine($"print server stand-in: https://{address}:{port}/api/v2 and /api/v3, udp {address}:{Udp.Port}, seed {seedFile}");
	Console.WriteLine("users: " + string.Join(", ", Store.Data.Users.Select(u => $"{u.Id} {u.Username}")) + "; queues: "
		+ string.Join(", ", Store.Data.Queues.Select(q => $"{q.Id} {q.Name}")) + "; type 'help' for commands");
	new Thread(() => Commands.Run(app.Lifetime.StopApplication)) { IsBackground = true, Name = "stdin" }.Start();
});
app.Run();
return 0;

static IResult Reply(Func<JsonNode, object> f, JsonNode body = null)
{
	lock (Store.Gate) return Results.Json(f(body), Store.Json);
}

static async Task<JsonNode> Body(HttpRequest r) => await JsonNode.ParseAsync(r.Body);

static int Int(HttpRequest r, string key, int fallback) => int.TryParse(r.Query[key], out var v) ? v : fallback;

static User TokenUser(HttpContext c) => (c.Items["token"] as Token)?.User ?? throw new ApiError(401, "The access token is not bound to a user");

static string ReasonPhrase(int status) => status switch { 400 => "bad_request", 401 => "unauthorized", 404 => "not_found", 409 => "conflict", _ => "error" };

static X509Certificate2 MakeCertificate()
{
	using var rsa = RSA.Create(2048);
	var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
	var san = new SubjectAlternativeNameBuilder();
	san.AddDnsName("localhost");
	san.AddIpAddress(IPAddress.Loopback);
	request.CertificateExtensions.Add(san.Build());
	request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
	using var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
	return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
}
