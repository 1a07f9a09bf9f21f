/*
 * The feeds part on one fresh database, from the program's own container: a feed of each kind the
 * feed service handles is verified, added and pulled (J38) from files the tests serve over a local
 * HTTP listener on 127.0.0.2, an address the feed URL check accepts; the scheduled sweep pulls the
 * enabled feeds that are due (J46). The program runs unlicensed, so the every-minute task skips,
 * and the tests begin behind that check, at the feed service. Verification and download go
 * through IFeedService, adding through ISettingsService, as the settings endpoints do.
 */
using System.Collections.Concurrent;
using System.Formats.Tar;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using BrameRix.Data;
using BrameRix.Dtos.SettingsDto.Feeds;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.FeedService;
using BrameRix.Services.ScheduledTasks;
using BrameRix.Services.SettingsService;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BrameRix.Tests;

/// <summary>
/// A small Kestrel server on 127.0.0.2 (HTTPS when given a certificate) that answers the paths a
/// test registers and 404 to the rest, and keeps every request it received.
/// </summary>
public sealed class FeedServer : IAsyncDisposable
{
    public record Request(string Method, string Path, string Query, Dictionary<string, string> Headers, string Body);

    /// <summary>
    /// Maps an exact request path to its handler. Tests add, replace and remove entries while
    /// Kestrel threads read them, so the map is concurrent. Lookup compares the whole path string,
    /// so a trailing slash matters: "/t21/taxii2/" and "/t21/taxii2" are different routes.
    /// </summary>
    private readonly ConcurrentDictionary<string, Func<HttpContext, Task>> _routes = new();
    /// <summary>
    /// Set by StartAsync to the built host, which DisposeAsync later disposes.
    /// </summary>
    private WebApplication _app = null!;

    /// <summary>
    /// Holds every request in arrival order, including those answered 404 or 401. Nothing ever
    /// clears it, and one server is shared by the whole test class, so tests filter by their own
    /// paths or compare counts taken before and after a step.
    /// </summary>
    public ConcurrentQueue<Request> Requests { get; } = new();

    /// <summary>
    /// Scheme, host and the port Kestrel bound. Url and the HTTPS test append paths that begin with
    /// "/" directly to it.
    /// </summary>
    public string BaseUrl { get; private set; } = null!;

    /// <summary>
    /// Port 0 lets the operating system choose a free port, so each instance gets its own. Without
    /// a certificate the listener is plain HTTP through UseUrls. With one, ConfigureKestrel
    /// replaces that with an HTTPS listener on the same address.
    /// </summary>
    public static async Task<FeedServer> StartAsync(X509Certificate2? certificate = null)
    {
        var server = new FeedServer();
        var builder = WebApplication.CreateSlimBuilder();
        // Clearing the log providers keeps Kestrel's per-request logging out of the test output.
        builder.Logging.ClearProviders();
        if (certificate == null)
            builder.WebHost.UseUrls("http://127.0.0.2:0");
        else
            builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Parse("127.0.0.2"), 0, l => l.UseHttps(certificate)));
        server._app = builder.Build();
        // Run installs one terminal handler for every request: it records the request first and
        // then dispatches on the path. A refused or unknown request is therefore still counted in
        // Requests.
        server._app.Run(async context =>
        {
            // The body is read to the end before dispatch. This is what lets tests inspect POSTed
            // JSON, such as the restSearch query or the ThreatFox request.
            using var reader = new StreamReader(context.Request.Body);
            // QueryString.Value is null when the request has no query, so it is stored as an empty
            // string. Headers with several values are joined by ToString, and the case-insensitive
            // comparer lets tests read "Authorization" or "Range" without matching the case sent.
            server.Requests.Enqueue(new Request(context.Request.Method, context.Request.Path.Value!, context.Request.QueryString.Value ?? "",
                context.Request.Headers.ToDictionary(h => h.Key, h => h.Value.ToString(), StringComparer.OrdinalIgnoreCase),
                await reader.ReadToEndAsync()));
            // A path with no handler gets a bare 404. The missing-feed and removed-route checks
            // rely on this to make the feed service see NotFound.
            if (server._routes.TryGetValue(context.Request.Path.Value!, out var handler))
                await handler(context);
            else
                context.Response.StatusCode = StatusCodes.Status404NotFound;
        });
        // StartAsync returns once the listener is bound, unlike Run, which would block until
        // shutdown.
        await server._app.StartAsync();
        // With port 0 the real port is known only after start, so this read must follow
        // StartAsync. Exactly one listener is configured, so Single finds one address.
        server.BaseUrl = server._app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.Single();
        return server;
    }

    /// <summary>
    /// Assigning by key replaces any handler already on the path. The failing-feed test relies on
    /// this to swap a good answer for garbage and back.
    /// </summary>
    public void Serve(string path, Func<HttpContext, Task> handler) => _routes[path] = handler;

    /// <summary>
    /// Sends the fixed bytes with the given content type and the default 200 status.
    /// </summary>
    public void Serve(string path, byte[] body, string contentType = "text/plain") => Serve(path, async context =>
    {
        context.Response.ContentType = contentType;
        await context.Response.Body.WriteAsync(body);
    });

    /// <summary>
    /// The text is encoded as UTF-8 before serving.
    /// </summary>
    public void Serve(string path, string body, string contentType = "text/plain") => Serve(path, Encoding.UTF8.GetBytes(body), contentType);

    /// <summary>
    /// Once a route is removed, requests to that path fall through to the 404 branch.
    /// </summary>
    public void Remove(string path) => _routes.TryRemove(path, out _);

    /// <summary>
    /// Returns a snapshot list. Path excludes the query string, so every page of one endpoint
    /// matches the same path.
    /// </summary>
    public List<Request> RequestsTo(string path) => Requests.Where(r => r.Path == path).ToList();

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}

/// <summary>
/// One TestHost and one plain-HTTP FeedServer are shared by all tests in FeedsTests through
/// IClassFixture. xUnit calls InitializeAsync before the first test and DisposeAsync after the
/// last. Because the database and the request log persist across tests, each test uses its own
/// paths and feed names.
/// </summary>
public sealed class FeedsFixture : IAsyncLifetime
{
    public TestHost Host { get; } = new();

    public FeedServer Server { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        // The host starts before the feed server, and is torn down after it in DisposeAsync.
        await Host.StartAsync();
        Server = await FeedServer.StartAsync();
    }

    public async Task DisposeAsync()
    {
        // The feed server stops before the host is disposed.
        await Server.DisposeAsync();
        Host.Dispose();
    }
}

/// <summary>
/// Each test serves its source files on the shared server, verifies and adds a feed through the
/// services, pulls it, and then reads the database in separate scopes to check what landed.
/// </summary>
public class FeedsTests(FeedsFixture fixture) : IClassFixture<FeedsFixture>
{
    private FeedServer Server => fixture.Server;

    /// <summary>
    /// Plain concatenation, so the path must begin with "/".
    /// </summary>
    private string Url(string path) => Server.BaseUrl + path;

    /// <summary>
    /// Builds the add-feed input with fixed defaults: no authentication, text format, hourly
    /// updates, score 5, 100 items per page and a 30-day initial window. Several assertions rest on
    /// these numbers: the score of 5 in the CSV test, and the limit of 100 and the 30-day window in
    /// the MISP API test.
    /// </summary>
    private static addNewFeedInputDto Input(string name, FeedType type, string url, FeedAuthData? auth = null, FeedFormatSettings? format = null) => new()
    {
        Name = name,
        Type = type,
        Url = url,
        IgnoreTlsErrors = false,
        AuthData = auth ?? new FeedAuthData { AuthType = FeedAuthType.None },
        FormatSettings = format ?? new FeedFormatSettings { Format = FeedFormatSettings.FeedFormat.Text },
        UpdateFrequency = UpdateFrequency.EveryHour,
        StatusForNewRule = "Enabled",
        StatusForNewRuleRev = "Enabled",
        StatusForCurrentRuleRev = "Enabled",
        IndicatorsScore = 5,
        ExpireIndicatorsAfter = 30,
        ItemsPerPage = 100,
        InitialDownloadRangeDays = 30,
        DeploymentMode = DeploymentMode.Default
    };

    /// <summary>
    /// Each call opens its own DI scope, so the verification uses fresh scoped services and is
    /// disposed on return.
    /// </summary>
    private async Task<ServiceResponse<bool>> VerifyAsync(addNewFeedInputDto input)
    {
        await using var scope = fixture.Host.Scope();
        return await scope.ServiceProvider.GetRequiredService<IFeedService>().VerifyNewFeedAsync(input);
    }

    /// <summary>
    /// Verifies and adds the feed as the verifyNewFeed and addNewFeed endpoints do, and returns its id.
    /// </summary>
    private async Task<long> AddAsync(addNewFeedInputDto input)
    {
        // Verification must pass before adding. On failure the assertion message is the service's
        // error summary, which shows why the source was rejected.
        var verified = await VerifyAsync(input);
        Assert.True(verified.Success, verified.ErrorSummary);
        await using var scope = fixture.Host.Scope();
        // The add runs in a new scope, as a separate endpoint call would.
        var added = await scope.ServiceProvider.GetRequiredService<ISettingsService>().AddNewFeedAsync(input);
        Assert.True(added.Success, added.ErrorSummary);
        // The id is found by name with SingleAsync, so feed names must be unique across the
        // class's shared database; a duplicate name makes this throw.
        return await scope.ServiceProvider.GetRequiredService<BrameRixContext>().Feeds
            .Where(f => f.Name == input.Name).Select(f => f.Id).SingleAsync();
    }

    /// <summary>
    /// The downloadFeedUpdates endpoint's call: a manual pull of one feed.
    /// </summary>
    private async Task<ServiceResponse<bool>> PullAsync(long feedId)
    {
        await using var scope = fixture.Host.Scope();
        return await scope.ServiceProvider.GetRequiredService<IFeedService>().DownloadFeedUpdatesAsync(feedId);
    }

    private async Task<ServiceResponse<bool>> ScheduledRunAsync()
    {
        await using var scope = fixture.Host.Scope();
        // Calls the sweep of due feeds directly on the feed service, without passing through the
        // scheduled task's own check.
        return await scope.ServiceProvider.GetRequiredService<IFeedService>().UpdateOutdatedFeeds();
    }

    /// <summary>
    /// A new scope per query means every read or write gets its own context. A read therefore sees
    /// what earlier steps committed, not entities cached by an earlier context.
    /// </summary>
    private async Task<T> DbAsync<T>(Func<BrameRixContext, Task<T>> query)
    {
        await using var scope = fixture.Host.Scope();
        return await query(scope.ServiceProvider.GetRequiredService<BrameRixContext>());
    }

    /// <summary>
    /// AsNoTracking keeps the loaded feed detached, so later changes go only through
    /// UpdateFeedAsync.
    /// </summary>
    private Task<Feed> FeedAsync(long id) => DbAsync(db => db.Feeds.AsNoTracking().SingleAsync(f => f.Id == id));

    /// <summary>
    /// Loads the tracked row, applies the change and saves it. The saved-row count only satisfies
    /// DbAsync's result type and is discarded.
    /// </summary>
    private Task UpdateFeedAsync(long id, Action<Feed> change) => DbAsync(async db =>
    {
        var feed = await db.Feeds.SingleAsync(f => f.Id == id);
        change(feed);
        return await db.SaveChangesAsync();
    });

    /// <summary>
    /// Leaves only the given feeds enabled, so a scheduled run touches no other test's feed.
    /// </summary>
    private Task OnlyEnabledAsync(params long[] ids) => DbAsync(db =>
        db.Feeds.Where(f => !ids.Contains(f.Id)).ExecuteUpdateAsync(s => s.SetProperty(f => f.Status, FeedStatus.Disabled)));

    /// <summary>
    /// Loads every indicator with its attributes and filters by source name in memory after
    /// ToListAsync. Results are ordered by Value with the default string comparison, so digits come
    /// before letters; the expected lists below are written in that order.
    /// </summary>
    private Task<List<Indicator>> IndicatorsFromAsync(string source) => DbAsync(async db =>
        (await db.Indicators.AsNoTracking().Include(i => i.IndicatorAttributes).ToListAsync())
            .Where(i => i.Sources?.Any(s => s.Name == source) == true).OrderBy(i => i.Value).ToList());

    /// <summary>
    /// This filter runs in the query itself, and the rules are ordered by signature id so the sid
    /// lists can be compared in order.
    /// </summary>
    private Task<List<IDSRule>> RulesFromAsync(string source) => DbAsync(db =>
        db.IDSRules.AsNoTracking().Include(r => r.RuleSources)
            .Where(r => r.RuleSources!.Any(s => s.Name == source)).OrderBy(r => r.SignatureId).ToListAsync());

    /// <summary>
    /// Builds a one-line alert rule with the given message and sid, at revision 1.
    /// </summary>
    private static string Rule(long sid, string msg) => $"alert tcp any any -> any 80 (msg:\"{msg}\"; sid:{sid}; rev:1;)";

    /// <summary>
    /// The gzip and tar writers are disposed at the end of the inner using block, before ToArray.
    /// That flushes the tar end marker and the gzip trailer. leaveOpen keeps the memory stream
    /// readable after gzip closes.
    /// </summary>
    private static byte[] TarGz(params (string name, string content)[] files)
    {
        using var output = new MemoryStream();
        using (var gzip = new GZipStream(output, CompressionLevel.Fastest, leaveOpen: true))
        using (var tar = new TarWriter(gzip))
        {
            foreach (var (name, content) in files)
                tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, name) { DataStream = new MemoryStream(Encoding.UTF8.GetBytes(content)) });
        }
        return output.ToArray();
    }

    /// <summary>
    /// Default serializer options keep member names exactly as written, so anonymous members such
    /// as api_roots or Event reach the wire unchanged.
    /// </summary>
    private static string Json(object value) => JsonSerializer.Serialize(value);

    // J38, Suricata rules file: verified, added, pulled; the rules land with the feed as their
    // source and the content hash is kept for the next pull.
    [Fact]
    public async Task RulesFileFeedIsVerifiedAddedAndPulled()
    {
        // A leading comment line followed by two rules, joined by newlines.
        Server.Serve("/rules/plain.rules", string.Join('\n', "# feed rules", Rule(9100001, "Feed plain one"), Rule(9100002, "Feed plain two")));
        var id = await AddAsync(Input("Plain rules feed", FeedType.Rules, Url("/rules/plain.rules")));

        var pulled = await PullAsync(id);

        Assert.True(pulled.Success, pulled.ErrorSummary);
        Assert.Equal(ResponseStatus.FeedUpdatedSuccessfully, pulled.StatusCode);
        // The two sids match, in order, proving the comment line added no rule.
        Assert.Equal([9100001L, 9100002L], (await RulesFromAsync("Plain rules feed")).Select(r => r.SignatureId));
        var feed = await FeedAsync(id);
        // The hash stored here is what the unchanged-content check compares on the next pull.
        Assert.False(string.IsNullOrEmpty(feed.LastDownloadedVersionHash));
        // A successful pull leaves the circuit-breaker counter at zero.
        Assert.Equal(0, feed.ConsecutiveFailureCount);
    }

    // J38, Suricata rules archive behind a secret code: the code replaces %secret-code% in the URL
    // and the rules files inside the .tar.gz are imported.
    [Fact]
    public async Task RulesArchiveFeedWithSecretCodeIsPulled()
    {
        // The archive holds two rules files and a README. The expected sids below show the README
        // contributed nothing.
        Server.Serve("/s3cr3t-code/ruleset.rules.tar.gz", TarGz(
            ("rules/one.rules", Rule(9200001, "Feed archive one")),
            ("rules/two.rules", Rule(9200002, "Feed archive two")),
            ("README", "not a rules file")), "application/gzip");
        // The route exists only at the path with the code in place. An unsubstituted placeholder
        // would get 404, and verification inside AddAsync would fail.
        var id = await AddAsync(Input("Archive rules feed", FeedType.Rules, Url("/%secret-code%/ruleset.rules.tar.gz"),
            new FeedAuthData { AuthType = FeedAuthType.SecretCode, SecretCode = "s3cr3t-code" }));

        var pulled = await PullAsync(id);

        Assert.True(pulled.Success, pulled.ErrorSummary);
        Assert.Equal([9200001L, 9200002L], (await RulesFromAsync("Archive rules feed")).Select(r => r.SignatureId));
    }

    // J38, generic IOC list with column mapping, behind basic HTTP authentication: the server
    // refuses a request without the credentials, the mapped column becomes the indicators.
    [Fact]
    public async Task IocCsvFeedMappedByColumnNameWithBasicAuthIsPulled()
    {
        // Basic credentials are the base64 of "user:password".
        var expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("feeduser:feedpass"));
        Server.Serve("/ioc/list.csv", async context =>
        {
            // Anything other than the exact expected header, including no header, gets 401.
            if (context.Request.Headers.Authorization != expected)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            // A header row and three data rows under the "indicator" column. The third value is
            // neither an IP nor a domain, and the assertion below shows it is dropped.
            await context.Response.WriteAsync("comment,indicator\nfirst,198.51.100.21\nsecond,csv-feed.example.net\nthird,not an indicator\n");
        });
        var input = Input("CSV IOC feed", FeedType.IOC, Url("/ioc/list.csv"),
            new FeedAuthData { AuthType = FeedAuthType.BasicHttpAuth, Username = "feeduser", Password = "feedpass" },
            new FeedFormatSettings { Format = FeedFormatSettings.FeedFormat.GenericCSV, MapIocColumnBy = FeedFormatSettings.IocColumnMappingMethod.ByColumnName, IocColumnIdentifier = "indicator" });

        // Same source and format, no credentials. This reuses the format settings object from the
        // input above.
        var refused = await VerifyAsync(Input("CSV IOC feed without credentials", FeedType.IOC, Url("/ioc/list.csv"), format: input.FormatSettings));
        Assert.False(refused.Success);
        Assert.Contains("received status code Unauthorized", refused.ErrorSummary);

        var pulled = await PullAsync(await AddAsync(input));

        Assert.True(pulled.Success, pulled.ErrorSummary);
        var indicators = await IndicatorsFromAsync("CSV IOC feed");
        // Only the two recognised values remain, typed IP and FQDN respectively.
        Assert.Equal(["198.51.100.21", "csv-feed.example.net"], indicators.Select(i => i.Value));
        Assert.Equal([IndicatorType.IP, IndicatorType.FQDN], indicators.Select(i => i.Type));
        // Every indicator carries the score of 5 that Input sets.
        Assert.All(indicators, i => Assert.Equal(5, i.Score));
    }

    // J38, generic IOC text list with an API key: the key goes out as a bearer token.
    [Fact]
    public async Task IocTextFeedWithApiKeySendsTheKeyAsBearerToken()
    {
        // Two lines, one address and one host name.
        Server.Serve("/ioc/list.txt", "203.0.113.31\ntext-feed.example.org\n");
        var id = await AddAsync(Input("Text IOC feed", FeedType.IOC, Url("/ioc/list.txt"),
            new FeedAuthData { AuthType = FeedAuthType.ApiKey, ApiKey = "text-feed-key" }));

        var pulled = await PullAsync(id);

        Assert.True(pulled.Success, pulled.ErrorSummary);
        // Checks every request to this path, verification's included. The dictionary indexer
        // throws if the header is absent, which also fails the test.
        Assert.All(Server.RequestsTo("/ioc/list.txt"), r => Assert.Equal("Bearer text-feed-key", r.Headers["Authorization"]));
        Assert.Equal(["203.0.113.31", "text-feed.example.org"], (await IndicatorsFromAsync("Text IOC feed")).Select(i => i.Value));
    }

    // J38, MISP feed: the manifest names the events, every event file is fetched, and the
    // attributes of network and hash types (loose or inside objects) become indicators.
    [Fact]
    public async Task MispFeedIsPulled()
    {
        // The stamp is a day old in Unix seconds, inside the 30-day initial window.
        var stamp = DateTimeOffset.UtcNow.AddDays(-1).ToUnixTimeSeconds().ToString();
        // The manifest is keyed by event uuid. Each key leads to a file named after it under the
        // feed URL.
        Server.Serve("/misp/manifest.json", Json(new Dictionary<string, object>
        {
            ["5f1b7e2a-0000-4000-8000-000000000001"] = new { info = "Phishing wave", timestamp = stamp },
            ["5f1b7e2a-0000-4000-8000-000000000002"] = new { info = "Dropper", timestamp = stamp }
        }), "application/json");
        // The first event has loose attributes. The text attribute in category Other is not among
        // the three values asserted below.
        Server.Serve("/misp/5f1b7e2a-0000-4000-8000-000000000001.json", Json(new
        {
            Event = new
            {
                uuid = "5f1b7e2a-0000-4000-8000-000000000001", info = "Phishing wave", timestamp = stamp,
                Attribute = new object[]
                {
                    new { type = "domain", category = "Network activity", value = "misp-feed.example.com", timestamp = stamp },
                    new { type = "ip-dst", category = "Network activity", value = "198.51.100.41", timestamp = stamp, comment = "C2" },
                    new { type = "text", category = "Other", value = "misp-text.example.com", timestamp = stamp }
                }
            }
        }), "application/json");
        // The second event's only attribute sits inside an object; it is the hash asserted below.
        Server.Serve("/misp/5f1b7e2a-0000-4000-8000-000000000002.json", Json(new
        {
            Event = new
            {
                uuid = "5f1b7e2a-0000-4000-8000-000000000002", info = "Dropper", timestamp = stamp,
                Object = new object[]
                {
                    new { name = "file", Attribute = new object[] { new { type = "sha256", category = "Payload delivery", value = new string('a', 64), timestamp = stamp } } }
                }
            }
        }), "application/json");
        // The feed URL is the folder that holds the manifest and the event files, with no trailing
        // slash.
        var id = await AddAsync(Input("MISP feed", FeedType.MISP_Feed, Url("/misp")));

        var pulled = await PullAsync(id);

        Assert.True(pulled.Success, pulled.ErrorSummary);
        var indicators = await IndicatorsFromAsync("MISP feed");
        // In Value order the IP comes first, so indicators[0] is the ip-dst attribute that carries
        // the "C2" comment.
        Assert.Equal(["198.51.100.41", new string('a', 64), "misp-feed.example.com"], indicators.Select(i => i.Value));
        Assert.Contains(indicators[0].IndicatorAttributes!, a => a.Name == "MISP: event" && a.Value == "Phishing wave");
        Assert.Contains(indicators[0].IndicatorAttributes!, a => a.Name == "MISP: comment" && a.Value == "C2");
    }

    // J38, MISP REST API with an API key: pages of attributes/restSearch are asked for with the key
    // as Authorization header, page, limit and the start of the initial download window.
    [Fact]
    public async Task MispApiFeedWithApiKeyIsPulled()
    {
        // Unlike the IOC text feed, the key must arrive as the bare Authorization value, with no
        // Bearer prefix; anything else gets 403.
        Server.Serve("/mispapi/attributes/restSearch", async context =>
        {
            if (context.Request.Headers.Authorization != "misp-api-key")
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                return;
            }
            context.Response.ContentType = "application/json";
            // The attributes are two hours old. This timestamp becomes the stored cursor checked
            // at the end of the test.
            var stamp = DateTimeOffset.UtcNow.AddHours(-2).ToUnixTimeSeconds().ToString();
            await context.Response.WriteAsync(Json(new
            {
                response = new
                {
                    Attribute = new object[]
                    {
                        new { type = "url", category = "Network activity", value = "http://misp-api.example.com/payload", timestamp = stamp, Event = new { info = "API event" } },
                        new { type = "ip-dst|port", category = "Network activity", value = "198.51.100.51|8443", timestamp = stamp, Event = new { info = "API event" } }
                    }
                }
            }));
        });
        var id = await AddAsync(Input("MISP API feed", FeedType.MISP_API, Url("/mispapi"),
            new FeedAuthData { AuthType = FeedAuthType.ApiKey, ApiKey = "misp-api-key" }));

        var pulled = await PullAsync(id);

        Assert.True(pulled.Success, pulled.ErrorSummary);
        // The "ip-dst|port" value is stored with a colon in place of the bar.
        Assert.Equal(["198.51.100.51:8443", "http://misp-api.example.com/payload"], (await IndicatorsFromAsync("MISP API feed")).Select(i => i.Value));
        // The restSearch query is sent as a JSON body, so the last recorded request shows the
        // paging fields.
        using var query = JsonDocument.Parse(Server.RequestsTo("/mispapi/attributes/restSearch").Last().Body);
        Assert.Equal(1, query.RootElement.GetProperty("page").GetInt32());
        // Page 1 with limit 100, the ItemsPerPage value from Input.
        Assert.Equal(100, query.RootElement.GetProperty("limit").GetInt32());
        // The start timestamp must lie within five minutes of now minus the 30
        // InitialDownloadRangeDays. The margin absorbs the time between the request and this
        // check.
        Assert.InRange(query.RootElement.GetProperty("timestamp").GetInt64(),
            DateTimeOffset.UtcNow.AddDays(-30).AddMinutes(-5).ToUnixTimeSeconds(), DateTimeOffset.UtcNow.AddDays(-30).AddMinutes(5).ToUnixTimeSeconds());
        // The short page ends the initial download: it is completed and the cursor is stored, so
        // the next pull asks from the cursor, not the start of the window.
        var feed = await FeedAsync(id);
        Assert.Equal(InitialDownloadStatus.Completed, feed.InitialDownloadStatus);
        Assert.Null(feed.CurrentPage);
        Assert.NotNull(feed.LastDownloadedItemTimestamp);
        // A second pull, made to compare its query with the first.
        Assert.True((await PullAsync(id)).Success);
        using var next = JsonDocument.Parse(Server.RequestsTo("/mispapi/attributes/restSearch").Last().Body);
        // The second query starts after a point one day back. The window start sat 30 days back,
        // so this shows the cursor from the two-hour-old attributes was used.
        Assert.True(next.RootElement.GetProperty("timestamp").GetInt64() > DateTimeOffset.UtcNow.AddDays(-1).ToUnixTimeSeconds());
    }

    // J38, a feed set to ignore TLS errors reads an HTTPS source with a self-signed certificate:
    // a rules feed is pulled and TAXII 2.1 discovery answers; without the setting it fails.
    [Fact]
    public async Task FeedsIgnoringTlsErrorsReadSelfSignedHttpsSources()
    {
        // A fresh ECDsa key signs a certificate for the listener's address, valid from a day ago
        // to a day ahead. It is valid now but chains to no trusted root.
        using var key = ECDsa.Create();
        using var certificate = new CertificateRequest("CN=127.0.0.2", key, HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // A separate HTTPS server just for this test; await using stops it when the test ends.
        await using var https = await FeedServer.StartAsync(certificate);
        https.Serve("/tls.rules", Rule(9300001, "Feed over self-signed TLS"));
        // The discovery document names the API root with an absolute HTTPS URL on the same server.
        https.Serve("/tls/taxii2/", Json(new { api_roots = new[] { https.BaseUrl + "/tls/api/" } }), "application/taxii+json;version=2.1");
        https.Serve("/tls/api/collections/", Json(new { collections = new[] { new { id = "c-tls", title = "TLS", can_read = true, can_write = false } } }), "application/taxii+json;version=2.1");
        var rules = Input("TLS rules feed", FeedType.Rules, https.BaseUrl + "/tls.rules");
        var taxii = Input("TLS TAXII feed", FeedType.TAXII, https.BaseUrl + "/tls");
        // With the default IgnoreTlsErrors of false, verification fails on the self-signed
        // certificate.
        Assert.False((await VerifyAsync(rules)).Success);
        // Both inputs change before use. The TAXII feed is only verified below, never added.
        rules.IgnoreTlsErrors = taxii.IgnoreTlsErrors = true;

        var pulled = await PullAsync(await AddAsync(rules));

        Assert.True(pulled.Success, pulled.ErrorSummary);
        Assert.Equal([9300001L], (await RulesFromAsync("TLS rules feed")).Select(r => r.SignatureId));
        var verified = await VerifyAsync(taxii);
        Assert.True(verified.Success, verified.ErrorSummary);
    }

    /// <summary>
    /// A STIX 2.1 indicator with fixed created and valid_from values. modified can be overridden,
    /// as the resume test does with the current time.
    /// </summary>
    private static object StixIndicator(string id, string pattern, string name, string modified = "2024-05-02T10:00:00.000Z") => new
    {
        type = "indicator", spec_version = "2.1", id, created = "2024-05-01T10:00:00.000Z", modified,
        name, pattern, pattern_type = "stix", valid_from = "2024-05-01T10:00:00Z", indicator_types = new[] { "malicious-activity" }
    };

    // J38, TAXII 2.1: discovery at {url}/taxii2/, the API root's readable collections, and the
    // indicator objects of each collection; supported patterns become indicators.
    [Fact]
    public async Task Taxii21FeedIsPulled()
    {
        // The discovery document at {url}/taxii2/ points to the API root.
        Server.Serve("/t21/taxii2/", Json(new { title = "Test TAXII 2.1", api_roots = new[] { Url("/t21/api/") } }), "application/taxii+json;version=2.1");
        // One collection is readable and one is write-only. The write-only one must never be
        // fetched.
        Server.Serve("/t21/api/collections/", Json(new
        {
            collections = new object[]
            {
                new { id = "c-read", title = "Readable", can_read = true, can_write = false },
                new { id = "c-write", title = "Write only", can_read = false, can_write = true }
            }
        }), "application/taxii+json;version=2.1");
        // A single page with more set to false. The url pattern is the one left out of the
        // expected values.
        Server.Serve("/t21/api/collections/c-read/objects/", Json(new
        {
            more = false,
            objects = new[]
            {
                StixIndicator("indicator--00000000-0000-4000-8000-000000000211", "[ipv4-addr:value = '198.51.100.61']", "C2 address"),
                StixIndicator("indicator--00000000-0000-4000-8000-000000000212", "[domain-name:value = 'taxii21.example.com']", "C2 domain"),
                StixIndicator("indicator--00000000-0000-4000-8000-000000000213", "[url:value = 'http://taxii21.example.com/x']", "unsupported pattern")
            }
        }), "application/taxii+json;version=2.1");
        var id = await AddAsync(Input("TAXII 2.1 feed", FeedType.TAXII, Url("/t21")));

        var pulled = await PullAsync(id);

        Assert.True(pulled.Success, pulled.ErrorSummary);
        var indicators = await IndicatorsFromAsync("TAXII 2.1 feed");
        Assert.Equal(["198.51.100.61", "taxii21.example.com"], indicators.Select(i => i.Value));
        Assert.Contains(indicators[0].IndicatorAttributes!, a => a.Name == "STIX: name" && a.Value == "C2 address");
        // No request path names the write-only collection.
        Assert.DoesNotContain(Server.Requests, r => r.Path.Contains("c-write"));
        Assert.Equal(InitialDownloadStatus.Completed, (await FeedAsync(id)).InitialDownloadStatus);
    }

    // TAXII 2.1 paging, one object a page: a page with no supported indicator while the server
    // says more does not end the download.
    [Fact]
    public async Task Taxii21PagingGoesOnPastAPageWithoutSupportedIndicators()
    {
        Server.Serve("/t21p/taxii2/", Json(new { title = "Paged TAXII 2.1", api_roots = new[] { Url("/t21p/api/") } }), "application/taxii+json;version=2.1");
        Server.Serve("/t21p/api/collections/", Json(new { collections = new[] { new { id = "c-paged", title = "Paged", can_read = true, can_write = false } } }),
            "application/taxii+json;version=2.1");
        var objects = new[]
        {
            StixIndicator("indicator--00000000-0000-4000-8000-000000000231", "[url:value = 'http://paged.example.com/x']", "unsupported pattern"),
            StixIndicator("indicator--00000000-0000-4000-8000-000000000232", "[ipv4-addr:value = '198.51.100.62']", "C2 address")
        };
        // Pages by the offset query parameter, one object per page; an absent or unparsable offset
        // counts as 0. At offset 0 it returns only the url-pattern object with more=true, and at
        // offset 1 the IP object with more=false.
        Server.Serve("/t21p/api/collections/c-paged/objects/", async context =>
        {
            var offset = int.TryParse(context.Request.Query["offset"], out var o) ? o : 0;
            context.Response.ContentType = "application/taxii+json;version=2.1";
            await context.Response.WriteAsync(Json(new { more = offset + 1 < objects.Length, objects = objects.Skip(offset).Take(1) }));
        });
        var id = await AddAsync(Input("Paged TAXII 2.1 feed", FeedType.TAXII, Url("/t21p")));

        var pulled = await PullAsync(id);

        Assert.True(pulled.Success, pulled.ErrorSummary);
        // The IP comes only from the second page, so its presence proves paging continued past the
        // page with nothing supported.
        Assert.Equal(["198.51.100.62"], (await IndicatorsFromAsync("Paged TAXII 2.1 feed")).Select(i => i.Value));
    }

    // TAXII resume: an incremental run that resumes inside collection B skips A, so it leaves the
    // cursor where it started, and the next run still gets what A gained in between.
    [Fact]
    public async Task Taxii21RunResumedPastACollectionLeavesItsNewItemsForTheNextRun()
    {
        Server.Serve("/t21r/taxii2/", Json(new { title = "Resumed TAXII 2.1", api_roots = new[] { Url("/t21r/api/") } }), "application/taxii+json;version=2.1");
        Server.Serve("/t21r/api/collections/", Json(new
        {
            collections = new[] { new { id = "c-a", title = "A", can_read = true, can_write = false }, new { id = "c-b", title = "B", can_read = true, can_write = false } }
        }), "application/taxii+json;version=2.1");
        // now is captured once so the server handlers and the faked feed state use the same
        // reference time.
        var now = DateTime.UtcNow;
        // A gained its item a minute ago, after the run that failed in B; the server honours added_after.
        Server.Serve("/t21r/api/collections/c-a/objects/", async context =>
        {
            // Returns A's item only when added_after is more than a minute before now. A cursor of
            // now minus a day gets the item; a cursor moved up to about now gets nothing.
            var addedAfter = DateTime.Parse(context.Request.Query["added_after"]!, null, System.Globalization.DateTimeStyles.AdjustToUniversal);
            context.Response.ContentType = "application/taxii+json;version=2.1";
            await context.Response.WriteAsync(Json(new
            {
                more = false,
                objects = addedAfter < now.AddMinutes(-1) ? [StixIndicator("indicator--00000000-0000-4000-8000-000000000241", "[ipv4-addr:value = '198.51.100.63']", "added to A")] : Array.Empty<object>()
            }));
        });
        // B's object is modified at now, printed to milliseconds in UTC form.
        Server.Serve("/t21r/api/collections/c-b/objects/", Json(new
        {
            more = false,
            objects = new[] { StixIndicator("indicator--00000000-0000-4000-8000-000000000242", "[ipv4-addr:value = '198.51.100.64']", "in B", now.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")) }
        }), "application/taxii+json;version=2.1");
        var id = await AddAsync(Input("Resumed TAXII 2.1 feed", FeedType.TAXII, Url("/t21r")));
        // lastRun is a day before now.
        var lastRun = now.AddDays(-1);
        // Fakes a completed initial download whose last run stopped in collection B at page 1,
        // with the cursor at lastRun.
        await UpdateFeedAsync(id, f =>
        {
            f.InitialDownloadStatus = InitialDownloadStatus.Completed;
            f.LastSuccessfulUpdate = lastRun;
            f.LastDownloadedItemTimestamp = new DateTimeOffset(lastRun).ToUnixTimeSeconds();
            f.CurrentCollectionPath = Url("/t21r/api/") + "collections/c-b";
            f.CurrentPage = 1;
        });

        // The first pull resumes inside B.
        Assert.True((await PullAsync(id)).Success);
        // A was not asked at all during the resumed run.
        Assert.Empty(Server.RequestsTo("/t21r/api/collections/c-a/objects/"));
        // The second pull starts from the cursor, still at lastRun, so A's handler sees an
        // added_after a day back and returns its item.
        Assert.True((await PullAsync(id)).Success);

        Assert.Equal(["198.51.100.63", "198.51.100.64"], (await IndicatorsFromAsync("Resumed TAXII 2.1 feed")).Select(i => i.Value));
    }

    // J38, TAXII 2.0: no 2.1 discovery, so {url}/taxii/ is used; objects come in a STIX 2.0 bundle
    // paged with Range/Content-Range headers.
    [Fact]
    public async Task Taxii20FeedIsPulled()
    {
        // Only /taxii/ is served, so the /taxii2/ discovery request gets 404.
        Server.Serve("/t20/taxii/", Json(new { title = "Test TAXII 2.0", api_roots = new[] { Url("/t20/api/") } }), "application/vnd.oasis.taxii+json; version=2.0");
        Server.Serve("/t20/api/collections/", Json(new { collections = new[] { new { id = "c20", title = "Indicators", can_read = true, can_write = false } } }),
            "application/vnd.oasis.taxii+json; version=2.0");
        // Always answers 206 with "items 0-1/2": items 0 and 1 out of 2 in total, so one response
        // holds the whole collection.
        Server.Serve("/t20/api/collections/c20/objects/", async context =>
        {
            context.Response.StatusCode = StatusCodes.Status206PartialContent;
            context.Response.ContentType = "application/vnd.oasis.stix+json; version=2.0";
            context.Response.Headers.ContentRange = "items 0-1/2";
            await context.Response.WriteAsync(Json(new
            {
                type = "bundle", id = "bundle--00000000-0000-4000-8000-000000000200", spec_version = "2.0",
                objects = new object[]
                {
                    new { type = "indicator", id = "indicator--00000000-0000-4000-8000-000000000201", created = "2024-05-01T10:00:00.000Z", modified = "2024-05-01T10:00:00.000Z",
                          labels = new[] { "malicious-activity" }, name = "Bad host", pattern = "[ipv4-addr:value = '198.51.100.71']", valid_from = "2024-05-01T10:00:00Z" },
                    new { type = "indicator", id = "indicator--00000000-0000-4000-8000-000000000202", created = "2024-05-01T10:00:00.000Z", modified = "2024-05-01T10:00:00.000Z",
                          labels = new[] { "malicious-activity" }, pattern = $"[file:hashes.'SHA-256' = '{new string('b', 64)}']", valid_from = "2024-05-01T10:00:00Z" }
                }
            }));
        });
        var id = await AddAsync(Input("TAXII 2.0 feed", FeedType.TAXII, Url("/t20")));

        var pulled = await PullAsync(id);

        Assert.True(pulled.Success, pulled.ErrorSummary);
        Assert.Equal(["198.51.100.71", new string('b', 64)], (await IndicatorsFromAsync("TAXII 2.0 feed")).Select(i => i.Value));
        // The request asks for items 0 to 99, a 100-item window equal to the ItemsPerPage that
        // Input sets.
        Assert.Contains(Server.RequestsTo("/t20/api/collections/c20/objects/"), r => r.Headers.GetValueOrDefault("Range") == "items=0-99");
    }

    // J38, abuse.ch lists: the built-in Feodo Tracker and ThreatFox feeds (ThreatFox with its API
    // key in the Auth-Key header) and an SSLBL botnet C2 list, each read by its own parser.
    [Fact]
    public async Task AbuseChListsArePulled()
    {
        // A Feodo-style CSV: a comment banner, a quoted header, one data row, and a "# END" line.
        Server.Serve("/abusech/ipblocklist.csv",
            "##########\n# abuse.ch Feodo Tracker Botnet C2 IP Blocklist (CSV)\n##########\n" +
            "\"first_seen_utc\",\"dst_ip\",\"dst_port\",\"c2_status\",\"last_online\",\"malware\"\n" +
            "\"2024-01-17 07:44:46\",\"198.51.100.81\",\"4643\",\"online\",\"2024-05-20\",\"Dridex\"\n# END\n");
        // An SSLBL-style list whose header is itself a comment line, followed by one data row.
        Server.Serve("/abusech/sslipblacklist.csv",
            "# Abuse.ch SSLBL Botnet C2 IP Blacklist\n# firstseen_utc,dst_ip,dst_port\n2024-05-03 16:46:13,198.51.100.82,443\n");
        // Answers only a POST that carries the key in the Auth-Key header. Anything else gets 401.
        Server.Serve("/abusech/threatfox/", async context =>
        {
            if (context.Request.Method != "POST" || context.Request.Headers["Auth-Key"] != "threatfox-key")
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(Json(new
            {
                query_status = "ok",
                data = new object[]
                {
                    new { id = "1", ioc = "198.51.100.83:8080", threat_type = "botnet_cc", ioc_type = "ip:port", malware_printable = "Cobalt Strike",
                          confidence_level = 75, first_seen = "2024-05-01 12:00:00 UTC", last_seen = (string?)null, tags = new[] { "c2" } },
                    new { id = "2", ioc = "threatfox.example.com", threat_type = "payload_delivery", ioc_type = "domain", malware_printable = "Loader",
                          confidence_level = 50, first_seen = "2024-05-02 12:00:00 UTC", last_seen = "2024-05-03 12:00:00 UTC", tags = (string[]?)null }
                }
            }));
        });
        // The built-in feeds are found by code name; each query must match exactly one row.
        var feodoId = await DbAsync(db => db.Feeds.Where(f => f.CodeName == "abuse_ch_FeodoTrackerBotnetC2").Select(f => f.Id).SingleAsync());
        var threatFoxId = await DbAsync(db => db.Feeds.Where(f => f.CodeName == "abuse_ch_ThreatFox").Select(f => f.Id).SingleAsync());
        // Each built-in feed is pointed at the local server and enabled, keeping its own name and
        // code name.
        await UpdateFeedAsync(feodoId, f => { f.Url = Url("/abusech/ipblocklist.csv"); f.Status = FeedStatus.Enabled; });
        await UpdateFeedAsync(threatFoxId, f =>
        {
            f.Url = Url("/abusech/threatfox/");
            f.Status = FeedStatus.Enabled;
            // The ThreatFox key is given as an ApiKey. The handler above shows it must arrive in
            // Auth-Key.
            f.AuthData = new FeedAuthData { AuthType = FeedAuthType.ApiKey, ApiKey = "threatfox-key" };
        });
        // Input sets no code name, so it is written straight to the row after adding, before the
        // pull runs.
        var sslblId = await AddAsync(Input("SSLBL botnet C2 IPs", FeedType.IOC, Url("/abusech/sslipblacklist.csv")));
        await UpdateFeedAsync(sslblId, f => f.CodeName = "abuse_ch_SSLBL_Botnet_C2_IP_Blacklist");

        // Each feed is pulled manually, one at a time, and each pull must succeed.
        foreach (var id in new[] { feodoId, threatFoxId, sslblId })
        {
            var pulled = await PullAsync(id);
            Assert.True(pulled.Success, pulled.ErrorSummary);
        }

        // The built-in feeds' indicators are found under their source names, which differ from
        // their code names.
        var feodo = Assert.Single(await IndicatorsFromAsync("abuse.ch Feodo Tracker Botnet C2 IP"));
        Assert.Equal("198.51.100.81", feodo.Value);
        Assert.Contains(feodo.IndicatorAttributes!, a => a.Name == "Feodo Tracker: malware" && a.Value == "Dridex");
        Assert.Equal(["198.51.100.83:8080", "threatfox.example.com"], (await IndicatorsFromAsync("abuse.ch ThreatFox IOCs feed")).Select(i => i.Value));
        // The POST body asks ThreatFox for get_iocs.
        Assert.Contains("get_iocs", Server.RequestsTo("/abusech/threatfox/").Last().Body);
        var sslbl = Assert.Single(await IndicatorsFromAsync("SSLBL botnet C2 IPs"));
        Assert.Equal("198.51.100.82", sslbl.Value);
        Assert.Contains(sslbl.IndicatorAttributes!, a => a.Name == "SSLBL: port" && a.Value == "443");
    }

    // J38/J46, the circuit breaker: a URL that answers 404 is reported by verification as the
    // code words it; failed pulls (404, then garbage) count up and the third pauses the feed; the
    // scheduled run skips a paused feed; a good pull clears the count and the pause.
    [Fact]
    public async Task FailingFeedIsReportedCountedAndPausedAfterThreeFailures()
    {
        // No route is served at this path, so the source answers 404.
        var verified = await VerifyAsync(Input("Missing feed", FeedType.IOC, Url("/missing/list.txt")));
        Assert.False(verified.Success);
        Assert.Equal(ResponseStatus.BackendError, verified.StatusCode);
        // The verification message wraps the download error with advice about the URL and
        // authentication.
        Assert.Equal("An error occurred while attempting to download the feed content, error message: Invalid status code returned by remote source, " +
                     "received status code NotFound, expected 200 (OK). Please ensure that the feed URL is accurate, accessible and authentication settings are set if needed.",
            verified.ErrorSummary);

        // Served only long enough for the verification inside AddAsync, then removed so the
        // following pulls get 404.
        Server.Serve("/flaky/list.json", "[\"198.51.100.91\"]", "application/json");
        var id = await AddAsync(Input("Flaky feed", FeedType.IOC, Url("/flaky/list.json"),
            format: new FeedFormatSettings { Format = FeedFormatSettings.FeedFormat.GenericJSON, IocJsonPath = "$[*]" }));
        Server.Remove("/flaky/list.json");

        var first = await PullAsync(id);
        Assert.False(first.Success);
        Assert.Equal("Invalid status code returned by remote source, received status code NotFound, expected 200 (OK)", first.ErrorSummary);
        // The second 404; its result is not checked, only the counter below.
        await PullAsync(id);
        var afterTwo = await FeedAsync(id);
        Assert.Equal(2, afterTwo.ConsecutiveFailureCount);
        // Two failures count up but do not yet pause the feed.
        Assert.Null(afterTwo.PausedAt);

        // The third failure is a parse error, not a status code, and it still counts toward the
        // same limit.
        Server.Serve("/flaky/list.json", "<html>not json</html>", "text/html");
        var third = await PullAsync(id);
        Assert.False(third.Success);
        Assert.StartsWith("Parsing feed json file failed", third.ErrorSummary);
        var paused = await FeedAsync(id);
        // The count after the third failure equals the pause threshold, so that constant is three.
        Assert.Equal(FeedCircuitBreaker.PauseAfterConsecutiveFailures, paused.ConsecutiveFailureCount);
        Assert.NotNull(paused.PausedAt);
        // One error entry per failure, in time order, each tagged with the stage that failed.
        Assert.Equal(["IOC feed download", "IOC feed download", "IOC feed indicators extraction"],
            paused.DownloadErrorMessages!.OrderBy(e => e.Timestamp).Select(e => e.Context));

        await OnlyEnabledAsync(id);
        var requestsBefore = Server.RequestsTo("/flaky/list.json").Count;
        // The request count to the path stays the same, so the sweep fetched nothing for the
        // paused feed.
        await ScheduledRunAsync();
        Assert.Equal(requestsBefore, Server.RequestsTo("/flaky/list.json").Count);

        // A manual pull still runs while the feed is paused.
        Server.Serve("/flaky/list.json", "[\"198.51.100.91\"]", "application/json");
        var recovered = await PullAsync(id);
        Assert.True(recovered.Success, recovered.ErrorSummary);
        var healthy = await FeedAsync(id);
        // One good pull resets the counter and clears the pause time.
        Assert.Equal(0, healthy.ConsecutiveFailureCount);
        Assert.Null(healthy.PausedAt);
        Assert.Equal("198.51.100.91", Assert.Single(await IndicatorsFromAsync("Flaky feed")).Value);
    }

    // J46, the unchanged-content rule: a due feed whose content hash matches the last download is
    // checked but not imported again; changed content is imported.
    [Fact]
    public async Task ScheduledPullOfUnchangedFeedChangesNothing()
    {
        Server.Serve("/same/list.txt", "203.0.113.101\n");
        var id = await AddAsync(Input("Unchanged feed", FeedType.IOC, Url("/same/list.txt")));
        // The first pull imports the line and stores the content hash.
        Assert.True((await PullAsync(id)).Success);
        var before = Assert.Single(await IndicatorsFromAsync("Unchanged feed"));
        var stampedAt = DateTime.UtcNow.AddHours(-2);
        // Both timestamps move two hours back, past the hourly interval, so the feed is due.
        await UpdateFeedAsync(id, f => { f.LastSuccessfulUpdate = stampedAt; f.LastSuccessfulCheck = stampedAt; });
        await OnlyEnabledAsync(id);
        var requestsBefore = Server.RequestsTo("/same/list.txt").Count;

        await ScheduledRunAsync();

        // Exactly one fetch: the due feed was checked.
        Assert.Equal(requestsBefore + 1, Server.RequestsTo("/same/list.txt").Count);
        var after = Assert.Single(await IndicatorsFromAsync("Unchanged feed"));
        // Unchanged ingestion and update times show that the same content was not imported again.
        Assert.Equal(before.LastIngestedAt, after.LastIngestedAt);
        Assert.Equal(before.UpdatedAt, after.UpdatedAt);
        // The check time still advances, recording the successful check.
        Assert.True((await FeedAsync(id)).LastSuccessfulCheck > stampedAt);

        Server.Serve("/same/list.txt", "203.0.113.101\n203.0.113.102\n");
        // LastSuccessfulCheck is recent from the run above, so this run's being due rests on
        // LastSuccessfulUpdate alone.
        await UpdateFeedAsync(id, f => f.LastSuccessfulUpdate = stampedAt);
        await ScheduledRunAsync();
        // The changed content is imported, adding the second address.
        Assert.Equal(["203.0.113.101", "203.0.113.102"], (await IndicatorsFromAsync("Unchanged feed")).Select(i => i.Value));
    }

    // J46: the every-minute task skips while the licence is not valid; behind that check the feed
    // service pulls every enabled feed whose interval is due, and no other.
    [Fact]
    public async Task ScheduledRunPullsEnabledFeedsThatAreDue()
    {
        Server.Serve("/due/list.txt", "203.0.113.111\n");
        Server.Serve("/recent/list.txt", "203.0.113.112\n");
        Server.Serve("/disabled/list.txt", "203.0.113.113\n");
        // Each AddAsync fetches its source once for verification.
        var dueId = await AddAsync(Input("Due feed", FeedType.IOC, Url("/due/list.txt")));
        var recentId = await AddAsync(Input("Recent feed", FeedType.IOC, Url("/recent/list.txt")));
        var disabledId = await AddAsync(Input("Disabled feed", FeedType.IOC, Url("/disabled/list.txt")));
        // Ten minutes ago falls inside the hourly interval, so this feed is not due.
        await UpdateFeedAsync(recentId, f => f.LastSuccessfulUpdate = DateTime.UtcNow.AddMinutes(-10));
        // Disables the third feed and every feed from other tests, leaving only the due and recent
        // feeds enabled.
        await OnlyEnabledAsync(dueId, recentId);
        // The baseline count includes the three verification fetches.
        var verified = Server.Requests.Count;

        // The hosted service is taken from the host's root provider, and one work cycle is run by
        // hand.
        var task = fixture.Host.Services.GetServices<IHostedService>().OfType<FeedsUpdateScheduledTask>().Single();
        await task.DoWorkAsync(CancellationToken.None);
        // No new request: the task's cycle pulled nothing.
        Assert.Equal(verified, Server.Requests.Count);

        var run = await ScheduledRunAsync();

        Assert.True(run.Success, run.ErrorSummary);
        // Exactly one request after the baseline, to the due feed's path. The recent and disabled
        // feeds were skipped.
        Assert.Equal(["/due/list.txt"], Server.Requests.Skip(verified).Select(r => r.Path));
        Assert.Equal("203.0.113.111", Assert.Single(await IndicatorsFromAsync("Due feed")).Value);
    }
}
