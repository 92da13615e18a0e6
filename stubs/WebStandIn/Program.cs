// Stand-in for the web service, for local runs and tests: answers every call the simulation client makes, plus /standin/... admin endpoints.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using CyvaRa;
using CyvaRa.Wow.Simulator.Data;
using CyvaRa.Wow.Simulator.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebStandIn;

var builder = WebApplication.CreateBuilder(args);
var config = builder.Configuration;
var root = builder.Environment.ContentRootPath;
string SettingPath(string key) => Path.GetFullPath(Path.Combine(root, config["StandIn:" + key]));

var listen = IPAddress.Parse(config["StandIn:ListenAddress"]);
var cert = X509Certificate2.CreateFromPemFile(SettingPath("CertFile"), SettingPath("KeyFile"));
builder.WebHost.ConfigureKestrel(k =>
{
    k.Listen(listen, config.GetValue<int>("StandIn:HttpPort"));
    k.Listen(listen, config.GetValue<int>("StandIn:HttpsPort"), l => l.UseHttps(cert));
});

var state = new State(SettingPath("UsersFile"))
{
    SimVersion = config.GetValue<int>("StandIn:SimVersion"),
    LockoutAttempts = config.GetValue<int>("StandIn:LockoutAttempts"),
    LockoutTime = TimeSpan.FromMinutes(config.GetValue<double>("StandIn:LockoutMinutes")),
    ConnectionStale = TimeSpan.FromSeconds(config.GetValue<double>("StandIn:ConnectionStaleSeconds"))
};
var storage = new Storage(config);
var data = new DataSet(SettingPath("DataFolder"));
var math = new MathService();
var strategyProvider = new ServerSimDataProvider(null, null, RawScaleRepository.Create(data, config["StandIn:ItemVersion"]), null, math,
    new MachineLearningService(math), NullLogger<ServerSimDataProvider>.Instance, null, null);
var sasHours = config.GetValue<double>("StandIn:SasHours");
var targetError2 = config["StandIn:TargetError2"];
var csvUrls = new Dictionary<string, string>();
var zipFolder = SettingPath("ClientZipFolder");
Directory.CreateDirectory(zipFolder);

var app = builder.Build();

// Admin: POST /standin/fail makes chosen paths answer 500.
app.Use(async (ctx, next) =>
{
    if (!ctx.Request.Path.StartsWithSegments("/standin") && state.TakeForcedError(ctx.Request.Path.Value ?? ""))
    {
        ctx.Response.StatusCode = 500;
        await ctx.Response.WriteAsync("Stand-in: forced server error");
        return;
    }
    await next();
});

// The static host: client zips DraneNixClient-{ver}-{runtime}.zip from ClientZipFolder.
app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(zipFolder),
    RequestPath = config["StandIn:StaticPath"],
    ServeUnknownFileTypes = true
});

static IResult Json(object value, int status = 200) =>
    Results.Content(value is JToken t ? t.ToString(Formatting.None) : JsonConvert.SerializeObject(value), "application/json", Encoding.UTF8, status);

static IResult Message(int status, string message) => Json(new { Message = message }, status);

static async Task<byte[]> ReadRawAsync(HttpRequest req)
{
    using var ms = new MemoryStream();
    await req.Body.CopyToAsync(ms);
    return ms.ToArray();
}

// The body as text, un-gzipped when sent with Content-Encoding: gzip.
static async Task<string> ReadTextAsync(HttpRequest req)
{
    var raw = await ReadRawAsync(req);
    if (req.Headers.ContentEncoding.ToString().Contains("gzip", StringComparison.OrdinalIgnoreCase))
    {
        using var gz = new GZipStream(new MemoryStream(raw), CompressionMode.Decompress);
        using var reader = new StreamReader(gz, Encoding.UTF8);
        return await reader.ReadToEndAsync();
    }
    return Encoding.UTF8.GetString(raw);
}

// ?username=&token= as the client appends them to every user call.
User Auth(HttpRequest req) => state.CheckToken(req.Query["username"], req.Query["token"]);
IResult Forbidden() => Message(403, "Your credentials are not valid or have expired. Please log in again.");

async Task<JObject> ConnectResponseAsync(User user, string clientId)
{
    var exp = DateTime.UtcNow.AddHours(sasHours);
    return JObject.FromObject(new
    {
        QueueInfo = await storage.QueueSasAsync(Storage.UserQueue(user.Id), exp),
        ChunkQueueInfo = await storage.QueueSasAsync(Storage.UserChunkQueue(user.Id), exp),
        ChunkTableInfo = await storage.TableSasAsync(Storage.UserChunkTable(user.Id), exp),
        GnChunkQueueInfo = await storage.QueueSasAsync(storage.GnChunkQueue, exp),
        GnLockTableInfo = await storage.TableSasAsync(storage.GnLockTable, exp),
        ClientId = clientId,
        RuntimeMs = new Dictionary<string, int>()
    });
}

// ---- Calls of the client ----

app.MapGet("/api/wow/sim/version2", () => Results.Text(state.SimVersion.ToString()));

app.MapGet("/api/wow/client/ping", () => Results.Ok());

app.MapPost("/account/loginclient", async (HttpRequest req) =>
{
    var login = JObject.Parse(await ReadTextAsync(req));
    var result = state.Login((string)login["Username"], (string)login["Password"], (bool?)login["IsToken"] ?? false, out var token);
    return result switch
    {
        State.LoginResult.Ok => Json(new { Token = token }),
        State.LoginResult.LockedOut => Message(409, "Too many failed attempts, try again later."),
        State.LoginResult.StaleToken => Message(403, "Your saved credentials have expired."),
        _ => Message(401, "The username or password is incorrect.")
    };
});

app.MapPost("/logerror", async (HttpRequest req) =>
{
    var error = JObject.Parse(await ReadTextAsync(req));
    if (string.IsNullOrEmpty((string)error["Id"]))
    {
        error["Id"] = Guid.NewGuid().ToString("N");
    }
    lock (state.Lock)
    {
        state.Errors.Add(error);
    }
    // The client shows the Id it made itself (ErrorData.Id) as the ticket and ignores this answer.
    return Json(new { Id = (string)error["Id"] });
});

app.MapPost("/api/wow/client/connect", async (HttpRequest req) =>
{
    var user = Auth(req);
    if (user == null) return Forbidden();
    var body = await ReadTextAsync(req);
    var requested = string.IsNullOrWhiteSpace(body) ? "" : (string)JToken.Parse(body);
    var clientId = state.Connect(user.Username, requested, null);
    if (clientId == null) return Message(409, "Too many clients connected: free users can have one client.");
    return Json(await ConnectResponseAsync(user, clientId));
});

app.MapDelete("/api/wow/client/connect", (HttpRequest req) =>
{
    var user = Auth(req);
    if (user == null) return Forbidden();
    state.Disconnect(user.Username, req.Query["clienttoken"]);
    return Results.Ok();
});

app.MapPost("/api/wow/client/ping", async (HttpRequest req) =>
{
    var user = Auth(req);
    if (user == null) return Forbidden();
    var ping = JObject.Parse(await ReadTextAsync(req));
    var clientId = state.Connect(user.Username, (string)ping["ClientId"], ping);
    if (clientId == null) return Message(409, "Too many clients connected: free users can have one client.");
    // New SAS tokens on every ping; the client swaps them in only when it asked with refresh=True.
    return Json(await ConnectResponseAsync(user, clientId));
});

app.MapDelete("/api/wow/client/clearqueue", async (HttpRequest req) =>
{
    var user = Auth(req);
    if (user == null) return Forbidden();
    await storage.ClearQueueAsync(Storage.UserQueue(user.Id));
    await storage.ClearQueueAsync(Storage.UserChunkQueue(user.Id));
    return Results.Ok();
});

app.MapGet("/api/wow/rawscaledata", (HttpRequest req) =>
    Json(data.RawScaleData(req.Query["version"]) ?? new JObject()));

app.MapPost("/api/wow/client/payload", async (HttpRequest req) =>
{
    if (Auth(req) == null) return Forbidden();
    return Json(data.FillPayload(JObject.Parse(await ReadTextAsync(req))));
});

// The server's own TransformRawStrategyAsync, with the stand-in's least squares fit as its machine learning service; a request
// without stat samples, or whose samples cannot be fitted, answers 422.
app.MapPost("/api/wow/client/transformstrategy", async (HttpRequest req) =>
{
    if (Auth(req) == null) return Forbidden();
    try
    {
        var raw = await strategyProvider.TransformRawStrategyAsync(JsonUtility.DeserializeObject<RawGearingStrategy>(await ReadTextAsync(req)));
        return raw.Results == null ? Message(422, "There are no stat samples to fit.")
            : Results.Content(JsonUtility.SerializeObject(raw), "application/json", Encoding.UTF8);
    }
    catch (ArgumentException e)
    {
        return Message(422, e.Message);
    }
});

app.MapGet("/api/wow/client/report/{id}", (HttpRequest req, string id) =>
{
    if (Auth(req) == null) return Forbidden();
    lock (state.Lock)
    {
        return state.Reports.TryGetValue(id, out var report) ? Json(report) : Message(404, "No such report.");
    }
});

app.MapPost("/api/wow/client/report", async (HttpRequest req) =>
{
    var user = Auth(req);
    if (user == null) return Forbidden();
    var report = JObject.Parse(await ReadTextAsync(req));
    var id = (string)report["Id"];
    if (string.IsNullOrEmpty(id)) return Message(400, "The report has no Id.");
    lock (state.Lock)
    {
        state.Reports[id] = report;
    }
    // A report that a client has taken (started, completed or failed) leaves the user's queue, as the web site's server does.
    if (new[] { "Started", "Completed", "Error" }.Contains((string)report["Status"]))
    {
        await storage.RemoveMessagesAsync(Storage.UserQueue(user.Id), id);
    }
    return Results.Ok();
});

app.MapPost("/api/wow/client/report/csv/{id}", async (HttpRequest req, string id) =>
{
    if (Auth(req) == null) return Forbidden();
    var url = await storage.CsvUrlAsync(id, TimeSpan.FromHours(sasHours));
    lock (state.Lock)
    {
        csvUrls[id] = url;
    }
    return Json(new { CsvUrl = url });
});

// Chunk results of the global network: the gzip body is kept as received (its text is encoded by the client and not decoded here).
async Task<IResult> ChunkAsync(HttpRequest req, string clientId)
{
    var user = Auth(req);
    if (user == null) return Forbidden();
    var raw = await ReadRawAsync(req);
    lock (state.Lock)
    {
        state.Chunks.Add(JObject.FromObject(new
        {
            Method = req.Method,
            ClientId = clientId,
            Username = user.Username,
            Date = DateTime.UtcNow,
            ContentType = req.ContentType,
            ContentEncoding = req.Headers.ContentEncoding.ToString(),
            Body = Convert.ToBase64String(raw)
        }));
    }
    return Results.Ok();
}
app.MapPost("/api/wow/client/report/chunk/{clientId}", ChunkAsync);
app.MapDelete("/api/wow/client/report/chunk/{clientId}", ChunkAsync);

// The notifier: every call is recorded; a GET answers the status of a stored report named in the path.
app.Map("/svc/wow/sim/notify/{**rest}", async (HttpRequest req, string rest) =>
{
    var body = await ReadTextAsync(req);
    lock (state.Lock)
    {
        state.Notifications.Add(JObject.FromObject(new { Method = req.Method, Path = rest, Query = req.QueryString.Value, Body = body, Date = DateTime.UtcNow }));
        if (!HttpMethods.IsGet(req.Method)) return Results.Ok();
        var report = (rest ?? "").Split('/').Select(x => state.Reports.GetValueOrDefault(x)).FirstOrDefault(x => x != null);
        if (report == null) return Message(404, "No such report.");
        return Json(new JObject
        {
            ["Completed"] = report["BatchRunsCompleted"] ?? 0,
            ["Total"] = report["BatchRuns"] ?? 0,
            ["Status"] = report["Status"] ?? "Created",
            ["Date"] = report["Date"]
        });
    }
});

// ---- Admin endpoints for tests ----

// Stores a report posted to a queue endpoint as the user's, under its Id (a new one when it has none), with the given status and a
// Date when it has none; returns the Id.
string StoreReport(JObject report, User user, string status)
{
    var id = (string)report["Id"];
    if (string.IsNullOrEmpty(id))
    {
        id = Guid.NewGuid().ToString("N");
    }
    report["Id"] = id;
    report["Username"] = user.Username;
    report["Status"] = status;
    report["Date"] ??= DateTime.UtcNow;
    lock (state.Lock)
    {
        state.Reports[id] = report;
    }
    return id;
}

// Queues a simulation as the web site would: stores the report and puts a JSON SimBatchQueueMessage on the user's queue.
app.MapPost("/standin/queue/{username}", async (HttpRequest req, string username) =>
{
    var user = state.FindUser(username);
    if (user == null) return Message(404, "No such user.");
    var id = StoreReport(JObject.Parse(await ReadTextAsync(req)), user, "Queued");
    var simVersion = int.Parse(req.Query["simVersion"].FirstOrDefault() ?? state.SimVersion.ToString());
    var message = new JObject
    {
        ["Id"] = id,
        ["ReportId"] = id,
        ["SimVersion"] = simVersion,
        ["Arguments"] = new JObject
        {
            ["ApiVersion"] = simVersion.ToString(),
            ["TargetError2"] = req.Query["targetError2"].FirstOrDefault() ?? targetError2
        }
    }.ToString(Formatting.None);
    var queue = Storage.UserQueue(user.Id);
    await storage.AddMessageAsync(queue, message);
    return Json(new { ReportId = id, Queue = queue, Message = message });
});

// Queues a global-network chunk as the web site's server would for a report of the given user: stores the report as a started
// global-network batch of one chunk and puts that chunk on the shared global-network queue as a SimBatchQueueMessage in the form
// its Compress writes (gzipped JSON in base64). The chunk's setups are ?setups= copies (default 2) of the report's parameters,
// with the ally item level the server's split fills in when the report has none: ?allyItemLevel=, by default 100, the sample
// character's average item level (0 leaves it out, and the engine then fails the chunk).
app.MapPost("/standin/gnqueue/{username}", async (HttpRequest req, string username) =>
{
    var user = state.FindUser(username);
    if (user == null) return Message(404, "No such user.");
    var report = JObject.Parse(await ReadTextAsync(req));
    var count = int.Parse(req.Query["setups"].FirstOrDefault() ?? "2");
    var setup = (JObject)report["RunSetup"]["Setup"];
    setup["Parameters"]["SequenceType"] = "Custom";
    setup["Parameters"]["OutputLevel"] = "ResultOnly";
    setup["BatchParameters"] ??= new JObject();
    if (((int?)setup["Parameters"]["AllyItemLevel"] ?? 0) <= 0)
    {
        setup["Parameters"]["AllyItemLevel"] = int.Parse(req.Query["allyItemLevel"].FirstOrDefault() ?? "100");
    }
    report["IsGlobalNetwork"] = true;
    report["BatchRuns"] = count;
    report["BatchChunks"] = new JArray { count };
    var id = StoreReport(report, user, "Started");
    var chunk = new JObject
    {
        ["Id"] = id + "_1",
        ["ReportId"] = id,
        ["SimVersion"] = int.Parse(req.Query["simVersion"].FirstOrDefault() ?? state.SimVersion.ToString()),
        ["ChunkNumber"] = 1,
        ["Offset"] = 0,
        ["Setups"] = new JArray(Enumerable.Range(0, count).Select(_ => setup["Parameters"].DeepClone()))
    };
    using var zipped = new MemoryStream();
    using (var gz = new GZipStream(zipped, CompressionMode.Compress))
    {
        gz.Write(Encoding.UTF8.GetBytes(chunk.ToString(Formatting.None)));
    }
    await storage.AddMessageAsync(storage.GnChunkQueue, Convert.ToBase64String(zipped.ToArray()));
    return Json(new { ReportId = id, Queue = storage.GnChunkQueue });
});

app.MapGet("/standin/reports", () => { lock (state.Lock) return Json(state.Reports.Keys.ToList()); });
app.MapGet("/standin/reports/{id}", (string id) =>
{
    lock (state.Lock) return state.Reports.TryGetValue(id, out var r) ? Json(r) : Message(404, "No such report.");
});
app.MapGet("/standin/csv/{id}", (string id) =>
{
    lock (state.Lock) return csvUrls.TryGetValue(id, out var url) ? Json(new { CsvUrl = url }) : Message(404, "No CSV for this report.");
});
app.MapGet("/standin/chunks", () => { lock (state.Lock) return Json(state.Chunks); });
app.MapGet("/standin/errors", () => { lock (state.Lock) return Json(state.Errors); });
app.MapGet("/standin/notifications", () => { lock (state.Lock) return Json(state.Notifications); });
app.MapGet("/standin/connections", () => Json(state.ConnectionsCopy()));
app.MapPost("/standin/users/{username}/stale", (string username) => Json(new { Stale = state.MakeTokensStale(username) }));
app.MapPost("/standin/users/{username}/unlock", (string username) => { state.Unlock(username); return Results.Ok(); });
app.MapPost("/standin/fail", (HttpRequest req) =>
{
    var path = req.Query["path"].FirstOrDefault() ?? "account/loginclient";
    var count = int.Parse(req.Query["count"].FirstOrDefault() ?? "1");
    state.ForceErrors(path, count);
    return Json(new { Path = path, Count = count });
});
app.MapPost("/standin/version/{version:int}", (int version) => { state.SimVersion = version; return Json(new { SimVersion = version }); });

app.Run();
