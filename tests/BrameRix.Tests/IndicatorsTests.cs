/*
 * The indicators part on one fresh database, from the program's own container: browse and search
 * (J34), add by hand and import a file (J35), status, score and delete actions (J36), the public
 * API's reads and writes in the PublicApiResponse envelope (J44, J45), the hourly expiry and the
 * daily purge tasks (J47, J48), and the query-builder rules the export selection runs on. The
 * program runs unlicensed, as a fresh installation does, so the public API is called behind
 * ApiKeyAuthAttribute: its action is called directly with the request's "Authorization: ApiKey"
 * header set to a key added through the settings service.
 */
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BrameRix.Controllers;
using BrameRix.Controllers.PublicAPI.v1;
using BrameRix.Data;
using BrameRix.Dtos.IndicatorsDtos;
using BrameRix.Dtos.PublicAPI.v1.IndicatorsDtos;
using BrameRix.Dtos.SettingsDto.ApiKeysDtos;
using BrameRix.Dtos.UserDtos;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Models.QueryBuilder;
using BrameRix.Security.Authentication;
using BrameRix.Services.Interfaces;
using BrameRix.Services.RBAC;
using BrameRix.Services.ScheduledTasks;
using BrameRix.Services.SettingsService;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ModelBinding.Validation;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace BrameRix.Tests;

public sealed class IndicatorsFixture : IAsyncLifetime
{
    /// <summary>
    /// Besides signing in, this name is the source the add and import actions record on each row;
    /// the tests assert Sources against it.
    /// </summary>
    public const string UserName = "ioc-analyst";
    /// <summary>
    /// The same constant is stored as the key in InitializeAsync and sent in the Authorization
    /// header by Controller, so the two cannot drift apart.
    /// </summary>
    public const string ApiKeyValue = "integration-key-0001";

    /// <summary>
    /// Created with the fixture and started in InitializeAsync. Each test opens its own scope from
    /// it, so all tests share its container and database.
    /// </summary>
    public TestHost Host { get; } = new();

    /// <summary>
    /// Set once in InitializeAsync. It is then written into the "Id" claim of every request the
    /// tests build, so every controller call acts as this user.
    /// </summary>
    public long UserId { get; private set; }

    public async Task InitializeAsync()
    {
        // The host is started first, so the scope below comes from its running container.
        await Host.StartAsync();
        await using var scope = Host.Scope();
        var services = scope.ServiceProvider;
        // The returned id is kept for the claim that Controller puts on each request.
        UserId = await Host.AddAdminUserAsync(UserName, "Ioc-Analyst-1");

        // The key is stored enabled. The API key check still refuses it on an unlicensed
        // installation, as PublicApiKeyCheckRefusesWithoutTheLicenceTier asserts.
        var key = await services.GetRequiredService<ISettingsService>().CreateApiKeyAsync(
            new CreateApiKeyInputDto { Name = "integration", Value = ApiKeyValue, IsEnabled = true });
        // If the key cannot be stored, setup fails, and with it every test in the class.
        // ErrorSummary becomes the failure message.
        Assert.True(key.Success, key.ErrorSummary);
    }

    /// <summary>
    /// Disposing the host is synchronous, so an already completed task is returned.
    /// </summary>
    public Task DisposeAsync()
    {
        // Ends the host and its container after the last test of the class has run.
        Host.Dispose();
        return Task.CompletedTask;
    }
}

/// <summary>
/// Every test shares the fixture's single host and database, so rows from one test remain for the
/// others. Each test therefore seeds values of its own and asserts only on those, never on totals
/// over the whole table.
/// </summary>
public class IndicatorsTests(IndicatorsFixture fixture) : IClassFixture<IndicatorsFixture>
{
    /// <summary>
    /// Lowercase 64-character hex of the UTF-8 bytes. Each input word gives a hash no other test
    /// uses, and the add path types it as SHA256.
    /// </summary>
    private static string Sha256(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>
    /// Lowercase 32-character hex of the UTF-8 bytes, which the import types as MD5.
    /// </summary>
    private static string Md5(string text) => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>
    /// A controller from the scope's container on a request of the signed-in test user (the "Id"
    /// claim UserService reads through the HTTP context accessor), carrying the integration key in
    /// the header ApiKeyAuthAttribute reads.
    /// </summary>
    private T Controller<T>(AsyncServiceScope scope) where T : ControllerBase
    {
        // One context serves the controller, the accessor and the header. The claim's "Id" type is
        // the one the summary says UserService reads.
        var http = new DefaultHttpContext
        {
            RequestServices = scope.ServiceProvider,
            User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Id", fixture.UserId.ToString())], "BrameRixAuth"))
        };
        // Set on every controller built here, so public API actions and the key filter read the
        // fixture's key from this request.
        http.Request.Headers.Authorization = "ApiKey " + IndicatorsFixture.ApiKeyValue;
        // Services from the scope see the signed-in user through the accessor rather than through
        // the controller. Setting the accessor to this same context makes both see one user.
        scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext = http;
        // ActivatorUtilities fills the constructor from the scope's container, so the controller's
        // services come from the same scope the test queries with RowsAsync.
        var controller = ActivatorUtilities.CreateInstance<T>(scope.ServiceProvider);
        // Without this ControllerContext, the controller's HttpContext and Response would not be
        // this request. The public API tests read Response.StatusCode through it.
        controller.ControllerContext = new ControllerContext { HttpContext = http };
        return controller;
    }

    /// <summary>
    /// Unwraps what an IndicatorsController action returns: an ObjectResult with a status code and
    /// an ApiResponse&lt;T&gt; body. Any other shape fails the Assert.IsType calls, so a test never
    /// checks a body of the wrong type. For example, a missing id yields (404, body).
    /// </summary>
    private static (int status, ApiResponse<T> body) Reply<T>(ActionResult result)
    {
        var objectResult = Assert.IsType<ObjectResult>(result);
        // The null-forgiving StatusCode assumes the action set a code; a result without one throws
        // here instead of comparing as a status.
        return (objectResult.StatusCode!.Value, Assert.IsType<ApiResponse<T>>(objectResult.Value));
    }

    /// <summary>
    /// What [ApiController] would refuse with 400: a request body checked by the program's own MVC
    /// validator, as after model binding (the licence gate keeps HTTP requests out here).
    /// </summary>
    private static IEnumerable<string> Refusals(AsyncServiceScope scope, object body)
    {
        // A bare ActionContext is enough for the validator, which records its findings in this
        // context's ModelState.
        var context = new ActionContext(new DefaultHttpContext { RequestServices = scope.ServiceProvider }, new RouteData(), new ActionDescriptor());
        // A null validation state and an empty prefix validate the object as a whole top-level
        // body, so errors on nested lists are reported too.
        scope.ServiceProvider.GetRequiredService<IObjectModelValidator>().Validate(context, null, "", body);
        // Flattens the messages under every ModelState key. An empty result means the body would
        // reach the action.
        return context.ModelState.Values.SelectMany(v => v.Errors).Select(e => e.ErrorMessage);
    }

    /// <summary>
    /// Stores indicators through the service the add, the import and the public API share, each
    /// with its own status and, where given, its own expiry.
    /// </summary>
    private static async Task SeedAsync(AsyncServiceScope scope, long score, params (string value, IndicatorStatus status, DateTime? expiresAt)[] indicators)
    {
        // Each tuple becomes an Indicator with no attributes, and a null expiry is passed as
        // DateTime.MinValue. Every tuple in one call gets the same score. That is why the
        // query-builder seeding makes one call per score.
        var result = await scope.ServiceProvider.GetRequiredService<IIndicatorService>().CreateIndicatorsAsync(
            indicators.Select(i => new KeyValuePair<Indicator, ICollection<IndicatorAttribute>>(
                new Indicator { Value = i.value, Status = i.status, ExpiresAt = i.expiresAt ?? DateTime.MinValue }, [])).ToList(),
            null, score, 30, "seed", ExistingExpiryHandling.Replace);
        // A failed seed stops the test here with the service's error summary, instead of surfacing
        // later as a confusing missing row.
        Assert.True(result.Success, result.ErrorSummary);
    }

    private static async Task<Dictionary<string, Indicator>> RowsAsync(AsyncServiceScope scope, params string[] values)
    {
        // Resolved from the same scope as the controller under test.
        var context = scope.ServiceProvider.GetRequiredService<BrameRixContext>();
        // AsNoTracking reads what is stored at each call, rather than entities this context may
        // already track, so a re-read after an action sees that action's writes. Values not in the
        // table are simply absent from the dictionary. Include loads the attributes the public API
        // tests check.
        return await context.Indicators.AsNoTracking().Include(i => i.IndicatorAttributes)
            .Where(i => values.Contains(i.Value)).ToDictionaryAsync(i => i.Value);
    }

    /// <summary>
    /// The ids come in dictionary order, not in the order of the values; callers use them only as a
    /// set.
    /// </summary>
    private static async Task<long[]> IdsAsync(AsyncServiceScope scope, params string[] values) =>
        (await RowsAsync(scope, values)).Values.Select(i => i.Id).ToArray();

    /// <summary>
    /// With no ids, this gives an empty list, which the status actions refuse with 400.
    /// </summary>
    private static IndicatorsActionInputDto ByIds(params long[] ids) =>
        new() { Indicators = ids.Select(id => new IndicatorInputDto { Id = id }).ToList() };

    /// <summary>
    /// Empty type and status filters and the first page of 50. Callers change the filters or
    /// OrderBy on the returned object afterwards.
    /// </summary>
    private static GetIndicatorsInputDto Search(params string[] terms) =>
        new() { Search = terms, TypeFilter = [], StatusFilter = [], PageNumber = 1, PageSize = 50 };

    [Fact]
    public async Task AddedIndicatorsAreTypedAndFoundBySearchFilterAndId()
    {
        await using var scope = fixture.Host.Scope();
        var controller = Controller<IndicatorsController>(scope);
        // Hashing a word of its own keeps this SHA-256 value apart from the other tests' hashes.
        var hash = Sha256("search");

        // Five inputs: an IPv4 value, a padded mixed-case name, a URL, a SHA-256 hex string and an
        // IP with an octet above 255.
        var (status, added) = Reply<CreateIndicatorsOutputDto>(await controller.AddNewIndicatorsAsync(new AddNewIndicatorsInputDto
        {
            Indicators = ["10.20.30.40", " Evil-Search.EXAMPLE ", "http://search.example/payload", hash, "999.20.30.40"],
            IndicatorsStatus = IndicatorStatus.Enabled,
            IndicatorsScore = 6,
            ExpireIndicatorsAfter = 30
        }));

        // The invalid IP is skipped; the rest are stored trimmed, lowercased and typed.
        Assert.Equal(200, status);
        // Five inputs give four added and one skipped, the out-of-range IP. Nothing existed
        // before, so none are updated.
        Assert.Equal((4L, 0L, 1L), (added.Data!.AddedIndicators, added.Data.UpdatedIndicators, added.Data.SkippedIndicators));
        // Rows are looked up by their normalised value. The bad IP is asked for as well, and the
        // exact dictionary comparison below then proves it was not stored.
        var rows = await RowsAsync(scope, "10.20.30.40", "evil-search.example", "http://search.example/payload", hash, "999.20.30.40");
        Assert.Equal(
            new Dictionary<string, IndicatorType> { ["10.20.30.40"] = IndicatorType.IP, ["evil-search.example"] = IndicatorType.FQDN, ["http://search.example/payload"] = IndicatorType.URL, [hash] = IndicatorType.SHA256 },
            rows.ToDictionary(r => r.Key, r => r.Value.Type));
        // Each row carries the request's score and status and exactly one source, named after the
        // signed-in user.
        Assert.All(rows.Values, r => Assert.Equal((6L, IndicatorStatus.Enabled, IndicatorsFixture.UserName), (r.Score, r.Status, r.Sources!.Single().Name)));

        // The upper-case term still finds the lowercased rows. The type filter drops the IP and
        // the hash, and ordering by value puts the FQDN before the URL.
        var search = Search("SEARCH", "example");
        search.TypeFilter = [IndicatorType.FQDN, IndicatorType.URL];
        search.OrderBy = "value";
        var (_, found) = Reply<GetIndicatorsOutputDto>(await controller.GetIndicatorsAsync(search));
        Assert.Equal(["evil-search.example", "http://search.example/payload"], found.Data!.Indicators.Select(i => i.Value));
        // The count is for this filtered search, not for the whole table shared with other tests.
        Assert.Equal(2, found.Data.SearchResultIndicatorsCount);

        // The same search restricted to Disabled excludes both enabled rows.
        search.StatusFilter = [IndicatorStatus.Disabled];
        Assert.Empty(Reply<GetIndicatorsOutputDto>(await controller.GetIndicatorsAsync(search)).body.Data!.Indicators);

        // Fetching one row by id returns its stored type.
        var (_, one) = Reply<IndicatorOutputDto>(await controller.GetIndicatorAsync(rows["10.20.30.40"].Id));
        Assert.Equal(IndicatorType.IP, one.Data!.Type);
        // An id that matches no row is answered with 404.
        Assert.Equal(404, Reply<IndicatorOutputDto>(await controller.GetIndicatorAsync(-1)).status);

        // The stats' source list includes the user name recorded on the rows added above.
        var (_, stats) = Reply<GetIndicatorsStatsOutputDto>(await controller.GetIndicatorsStatsAsync());
        Assert.Contains(IndicatorsFixture.UserName, stats.Data!.Sources);
    }

    [Fact]
    public async Task ImportOfAFileCreatesOneRowPerValidLine()
    {
        await using var scope = fixture.Host.Scope();
        var controller = Controller<IndicatorsController>(scope);
        // An MD5 of a word of its own, distinct from the other tests' values.
        var md5 = Md5("import");
        // A one-column CSV; the upload takes .txt/.text/.rule/.rules names, so it goes up as .txt.
        var csv = Encoding.UTF8.GetBytes($"# indicator\r\n192.0.2.55\r\n  import.example\r\nimport.example\r\n\r\n// from the test\r\n{md5}\r\n300.1.1.1\r\n");
        // "Files" is the form field name. The .txt name passes the upload's extension check.
        var file = new FormFile(new MemoryStream(csv), 0, csv.Length, "Files", "iocs.txt");

        var (status, imported) = Reply<ImportIndicatorsFromFileOutputDto>(await controller.ImportIndicatorsFromFileAsync(new ImportIndicatorsFromFileInputDto
        {
            Files = [file],
            IndicatorsStatus = IndicatorStatus.Review,
            IndicatorsScore = 4,
            ExpireIndicatorsAfter = 14
        }));

        // The whole import is answered with 200 even though one line is rejected.
        Assert.Equal(200, status);
        // Nothing was stored before, so nothing is updated.
        Assert.Equal((3L, 0L, 1L), (imported.Data!.AddedIndicators, imported.Data.UpdatedIndicators, imported.Data.SkippedIndicators));
        // The invalid IP is asked for too, so its absence can be checked below.
        var rows = await RowsAsync(scope, "192.0.2.55", "import.example", md5, "300.1.1.1");
        Assert.Equal([IndicatorType.IP, IndicatorType.FQDN, IndicatorType.MD5],
            new[] { "192.0.2.55", "import.example", md5 }.Select(v => rows[v].Type));
        // The invalid IP never reaches the table.
        Assert.DoesNotContain("300.1.1.1", rows.Keys);
        // Every imported row takes the request's score, status and expiry, plus one source named
        // after the user.
        Assert.All(rows.Values, r =>
        {
            // Review status and score 4 come from the request, not from the file.
            Assert.Equal((4L, IndicatorStatus.Review, IndicatorsFixture.UserName), (r.Score, r.Status, r.Sources!.Single().Name));
            // ExpireIndicatorsAfter of 14 puts the expiry about 14 days from now. The five-minute
            // window allows for the time between the import and this check.
            Assert.InRange(r.ExpiresAt, DateTime.UtcNow.AddDays(14).AddMinutes(-5), DateTime.UtcNow.AddDays(14).AddMinutes(5));
        });
    }

    [Fact]
    public async Task StatusScoreAndDeleteActionsChangeTheChosenRows()
    {
        await using var scope = fixture.Host.Scope();
        var controller = Controller<IndicatorsController>(scope);
        var hash = Sha256("actions");
        // All three start Enabled with score 5, so each later change shows against that baseline.
        await SeedAsync(scope, 5, ("198.51.100.7", IndicatorStatus.Enabled, null), ("actions.example", IndicatorStatus.Enabled, null), (hash, IndicatorStatus.Enabled, null));
        // Ids are read once. Now re-reads the rows after each action to see its effect.
        var ids = (await RowsAsync(scope, "198.51.100.7", "actions.example", hash)).ToDictionary(r => r.Key, r => r.Value.Id);
        async Task<Dictionary<string, Indicator>> Now() => await RowsAsync(scope, "198.51.100.7", "actions.example", hash);

        // Disabling two ids answers 200. Both change, and the IP's status is checked again further
        // down.
        Assert.Equal(200, Reply<bool>(await controller.DisableIndicatorAsync(ByIds(ids["198.51.100.7"], ids["actions.example"]))).status);
        Assert.Equal(IndicatorStatus.Disabled, (await Now())["actions.example"].Status);
        // The results of enable and whitelist are not read; their effect is checked on the rows
        // below.
        await controller.EnableIndicatorAsync(ByIds(ids["actions.example"]));
        await controller.WhitelistIndicatorAsync(ByIds(ids[hash]));
        var states = await Now();
        // Each action touches only the ids it is given: the IP stays disabled when the FQDN alone
        // is re-enabled.
        Assert.Equal((IndicatorStatus.Disabled, IndicatorStatus.Enabled, IndicatorStatus.Whitelisted),
            (states["198.51.100.7"].Status, states["actions.example"].Status, states[hash].Status));

        // All results of a search: only the value the search names is set to review.
        var allResults = new IndicatorsActionInputDto { ApplyActionOnAllSearchResults = true, SearchParameters = Search("actions.example") };
        // The all-results body carries no ids, yet it passes model validation, so the action is
        // reached with it.
        Assert.Empty(Refusals(scope, allResults));
        await controller.SetIndicatorStatusToReviewAsync(allResults);
        Assert.Equal(IndicatorStatus.Review, (await Now())["actions.example"].Status);

        // Expiring a row sets its status to Expired and moves its expiry to about now.
        await controller.ExpireIndicatorAsync(ByIds(ids["198.51.100.7"]));
        var expired = (await Now())["198.51.100.7"];
        Assert.Equal(IndicatorStatus.Expired, expired.Status);
        Assert.InRange(expired.ExpiresAt, DateTime.UtcNow.AddMinutes(-5), DateTime.UtcNow.AddMinutes(5));

        // Score 9 is set on the IP and the hash, while the FQDN keeps its seeded 5.
        await controller.UpdateIndicatorScoreAsync(new UpdateIndicatorsScoreInputDto { Indicators = ByIds(ids["198.51.100.7"], ids[hash]).Indicators!, Score = 9 });
        states = await Now();
        Assert.Equal((9L, 5L, 9L), (states["198.51.100.7"].Score, states["actions.example"].Score, states[hash].Score));

        // Nothing chosen is refused; ids that match nothing are not found.
        var (badStatus, bad) = Reply<bool>(await controller.EnableIndicatorAsync(ByIds()));
        Assert.Equal((400, "No Indicators were provided."), (badStatus, bad.ErrorSummary));
        // A list holding only an id that matches nothing is answered with 404, for a status action
        // and for the score action alike.
        Assert.Equal(404, Reply<bool>(await controller.EnableIndicatorAsync(ByIds(-5))).status);
        Assert.Equal(404, Reply<bool>(await controller.UpdateIndicatorScoreAsync(new UpdateIndicatorsScoreInputDto { Indicators = ByIds(-5).Indicators!, Score = 9 })).status);

        // The hash is deleted by id. The IP is then deleted as the only search result for its
        // value.
        Assert.Equal(200, Reply<bool>(await controller.DeleteIndicatorAsync(ByIds(ids[hash]))).status);
        await controller.DeleteIndicatorAsync(new IndicatorsActionInputDto { ApplyActionOnAllSearchResults = true, SearchParameters = Search("198.51.100.7") });
        // Of the three seeded values, only the FQDN remains.
        Assert.Equal(["actions.example"], (await Now()).Keys);
    }

    [Fact]
    public async Task PublicApiReadsAnswerInTheEnvelope()
    {
        await using var scope = fixture.Host.Scope();
        // The service is called with one status, score and expiry for all three values. Only the
        // FQDN gets an attribute, which the attribute-name filter relies on below.
        var result = await scope.ServiceProvider.GetRequiredService<IIndicatorService>().CreateIndicatorsAsync(
            [
                new(new Indicator { Value = "read-api.example" }, [new IndicatorAttribute { Name = "campaign", Value = "winter", Type = IndicatorAttributeType.String }]),
                new(new Indicator { Value = "http://read-api.example/x" }, []),
                new(new Indicator { Value = "203.0.113.9" }, [])
            ], IndicatorStatus.Enabled, 3, 30, "seed");
        Assert.True(result.Success, result.ErrorSummary);
        // Built after seeding, with the fixture's key in the header.
        var controller = Controller<PublicApiIndicatorsController>(scope);

        // The search term matches both the FQDN and the URL. The lowercase type filter keeps only
        // the FQDN.
        var page = await controller.GetIndicators("read-api", type: "fqdn");
        // The envelope's Status and the HTTP response's status code are both set, and they agree.
        Assert.Equal((true, 200, 200), (page.Success, page.Status, controller.Response.StatusCode));
        var fqdn = Assert.Single(page.Data!.Indicators);
        // Type, status and attribute type come back as lowercase strings rather than enum names.
        Assert.Equal(("read-api.example", "fqdn", "enabled", 3L), (fqdn.Value, fqdn.Type, fqdn.Status, fqdn.Score));
        Assert.Equal(("campaign", "winter", "string"), (fqdn.Attributes.Single().Name, fqdn.Attributes.Single().Value, fqdn.Attributes.Single().Type));
        Assert.Equal((1, 1), (page.Data.TotalIndicators, page.Data.TotalPages));
        // The parsed type filter is echoed back in RequestParameters.
        Assert.Equal(["fqdn"], page.Data.RequestParameters.Type!);

        // No type, status or order given: every match, ordered by id; descending reverses it.
        var all = await controller.GetIndicators("read-api", pageSize: 1, orderDirection: "desc");
        Assert.Equal((2, 2, "http://read-api.example/x"), (all.Data!.TotalIndicators, all.Data.TotalPages, all.Data.Indicators.Single().Value));
        // With no search term, only the FQDN has an attribute named campaign.
        Assert.Equal("read-api.example", Assert.Single((await controller.GetIndicators(null, attributeName: "campaign")).Data!.Indicators).Value);

        // One unknown name in the comma-separated list fails the whole request with 400.
        var wrongType = await controller.GetIndicators(null, type: "ip,domain");
        Assert.Equal((false, 400, 400), (wrongType.Success, wrongType.Status, controller.Response.StatusCode));
        // The description begins with the rejected names.
        Assert.StartsWith("invalid types: domain,", wrongType.Description);

        // Lookup by the id the listing returned.
        var byId = await controller.GetIndicator(fqdn.Id);
        Assert.Equal((200, "read-api.example"), (byId.Status, byId.Data!.Value));
        // Lookup by value types the IP as "ip".
        var byValue = await controller.GetIndicatorByValue("203.0.113.9");
        Assert.Equal((200, "ip"), (byValue.Status, byValue.Data!.Type));
        // An unknown value gets 404, a description naming the value, and no data.
        var missing = await controller.GetIndicatorByValue("missing.example");
        Assert.Equal((false, 404, "Indicator with value: missing.example not found", null), (missing.Success, missing.Status, missing.Description, missing.Data));
        // The HTTP status follows the envelope on this failed lookup too.
        Assert.Equal(404, controller.Response.StatusCode);
    }

    /// <summary>
    /// The write tests' default body: the given value, score and status, one source, a fixed expiry
    /// and one string attribute. Each call differs only in what it names.
    /// </summary>
    private static PublicApiV1IndicatorInputDto Input(string value, long score, string status, string source = "partner-feed") => new()
    {
        Value = value,
        Score = score,
        Status = status,
        Sources = [source],
        ExpiresAt = "2031-05-01T10:00:00.000Z",
        Attributes = [new PublicApiV1IndicatorAttributeInputDto { Type = "string", Name = "actor", Value = "spider" }]
    };

    [Fact]
    public async Task PublicApiWritesCreateUpdateAndDelete()
    {
        await using var scope = fixture.Host.Scope();
        var controller = Controller<PublicApiIndicatorsController>(scope);

        // Two new values, both counted as added.
        var created = await controller.CreateIndicators([Input("write-api.example", 8, "enabled"), Input("198.51.100.77", 2, "review")]);
        Assert.Equal((true, 200, 2L), (created.Success, created.Status, created.Data!.AddedIndicators));
        // Sent again, an existing value is updated (upsert).
        var upserted = await controller.CreateIndicators([Input("write-api.example", 9, "enabled")]);
        // The second call finds the value stored and updates it instead of adding it.
        Assert.Equal((0L, 1L), (upserted.Data!.AddedIndicators, upserted.Data.UpdatedIndicators));
        var rows = await RowsAsync(scope, "write-api.example", "198.51.100.77");
        // DateTime equality ignores Kind, so this compares only the clock value parsed from the
        // body's expiry string. The score and status are those of the second call.
        Assert.Equal((9L, IndicatorStatus.Enabled, new DateTime(2031, 5, 1, 10, 0, 0)), (rows["write-api.example"].Score, rows["write-api.example"].Status, rows["write-api.example"].ExpiresAt));
        // The attribute from the body is stored with the row.
        Assert.Equal(("actor", "spider"), (rows["198.51.100.77"].IndicatorAttributes!.Single().Name, rows["198.51.100.77"].IndicatorAttributes!.Single().Value));

        // A different score, status and source from what is stored.
        var update = Input("write-api.example", 4, "disabled", "other-feed");
        // Value and attributes left out, as the update's documented body allows.
        (update.Value, update.Attributes) = (null, null);
        Assert.Empty(Refusals(scope, update));
        // An update by id replaces the sources with the body's single one. Because attributes are
        // null, the row is left with none.
        var updated = await controller.UpdateIndicator(rows["write-api.example"].Id, update);
        Assert.Equal((200, 4L, "disabled"), (updated.Status, updated.Data!.Score, updated.Data.Status));
        Assert.Equal(["other-feed"], updated.Data.Sources.Select(s => s.Name));
        Assert.Empty(updated.Data.Attributes);

        // An update by value can change the value itself, and the new value is typed again as an
        // IP.
        var renamed = await controller.UpdateIndicatorByValue("198.51.100.77", Input("198.51.100.78", 3, "enabled"));
        Assert.Equal((200, "198.51.100.78", "ip"), (renamed.Status, renamed.Data!.Value, renamed.Data.Type));
        // Renaming onto a value that is already stored is refused with 400 and this description.
        var clash = await controller.UpdateIndicatorByValue("198.51.100.78", Input("write-api.example", 3, "enabled"));
        Assert.Equal((400, "Indicator with Value: write-api.example already exist in Database."), (clash.Status, clash.Description));

        // One row that exists and one id that matches nothing.
        List<PublicApiV1BulkUpdateIndicatorInputDto> bulkBody = [
            new PublicApiV1BulkUpdateIndicatorInputDto { Id = rows["write-api.example"].Id, Score = 7, Status = "enabled", Sources = ["partner-feed"], ExpiresAt = "2031-06-01T00:00:00Z" },
            new PublicApiV1BulkUpdateIndicatorInputDto { Id = 987654321, Score = 7, Status = "enabled", Sources = ["partner-feed"], ExpiresAt = "2031-06-01T00:00:00Z" }
        ];
        // The bulk body as a list passes model validation element by element.
        Assert.Empty(Refusals(scope, bulkBody));
        var bulk = await controller.BulkUpdateIndicators(bulkBody);
        Assert.Equal((true, 200), (bulk.Success, bulk.Status));
        // The unknown id does not fail the bulk update. It succeeds with 200 and a single warning
        // naming that id.
        Assert.Contains("Id: 987654321", Assert.Single(bulk.Warnings!));
        // The known row took the bulk score of 7.
        Assert.Equal(7L, (await RowsAsync(scope, "write-api.example"))["write-api.example"].Score);

        // Three throwaway values for the delete paths.
        await controller.CreateIndicators([Input("delete-1.example", 5, "enabled"), Input("delete-2.example", 5, "enabled"), Input("delete-3.example", 5, "enabled")]);
        // The first two are deleted by id. The third is deleted by value further down.
        var deleteIds = await IdsAsync(scope, "delete-1.example", "delete-2.example");
        Assert.Equal(200, (await controller.DeleteIndicator(rows["write-api.example"].Id)).Status);
        // Deleting the same id a second time finds nothing and answers 404.
        Assert.Equal(404, (await controller.DeleteIndicator(rows["write-api.example"].Id)).Status);
        // Deletes the row that was renamed above.
        Assert.Equal(200, (await controller.DeleteIndicatorByValue("198.51.100.78")).Status);
        Assert.Equal(200, (await controller.BulkDeleteIndicators(deleteIds)).Status);
        // A list with one stored value and one unknown value still answers 200.
        Assert.Equal(200, (await controller.BulkDeleteIndicators(new List<string> { "delete-3.example", "never-there.example" })).Status);
        var none = await controller.BulkDeleteIndicators(new List<string> { "never-there.example" });
        // A list holding only unknown values fails with 404 in the envelope and in the HTTP
        // response.
        Assert.Equal((false, 404, 404), (none.Success, none.Status, controller.Response.StatusCode));
        // Every value created in this test is gone.
        Assert.Empty(await RowsAsync(scope, "write-api.example", "198.51.100.78", "delete-1.example", "delete-2.example", "delete-3.example"));
    }

    [Fact]
    public async Task PublicApiKeyCheckRefusesWithoutTheLicenceTier()
    {
        await using var scope = fixture.Host.Scope();
        var controller = Controller<PublicApiIndicatorsController>(scope);
        // The executing context wraps the controller's own request, so the filter reads the
        // fixture's header and writes to the same Response.
        var context = new ActionExecutingContext(
            new ActionContext(controller.HttpContext, new RouteData(), new ActionDescriptor()),
            [], new Dictionary<string, object?>(), controller);
        // Set only if the filter calls the next delegate.
        var actionRan = false;

        // The filter runs on its own. The delegate is the step the filter would call to run the
        // action, and it returns no executed context.
        await new ApiKeyAuthAttribute().OnActionExecutionAsync(context, () =>
        {
            actionRan = true;
            return Task.FromResult<ActionExecutedContext>(null!);
        });

        // A fresh installation has no licence, so even a stored, enabled key is refused first.
        Assert.False(actionRan);
        // On refusal, the filter sets context.Result to a JsonResult whose value is a
        // PublicApiResponse<bool>.
        var body = Assert.IsType<PublicApiResponse<bool>>(Assert.IsType<JsonResult>(context.Result).Value);
        // 403 in the envelope and in the HTTP response.
        Assert.Equal((false, 403, 403), (body.Success, body.Status, controller.Response.StatusCode));
        Assert.StartsWith("Forbidden, this feature is only available in the Professional and Enterprise licenses", body.Description);
    }

    /// <summary>
    /// Finds the scheduled task among the registered hosted services by its type. Single fails if
    /// it is registered zero times or more than once. Tests call DoWorkAsync on it directly instead
    /// of waiting for its schedule.
    /// </summary>
    private static TTask HostedTask<TTask>(AsyncServiceScope scope) =>
        scope.ServiceProvider.GetServices<IHostedService>().OfType<TTask>().Single();

    [Fact]
    public async Task ExpiryTaskExpiresActiveIndicatorsWhoseDatePassed()
    {
        await using var scope = fixture.Host.Scope();
        // One hour ago is already past when the task runs.
        var past = DateTime.UtcNow.AddHours(-1);
        // Four cases: enabled and due, in review and due, enabled but due tomorrow, and disabled
        // and due.
        await SeedAsync(scope, 5,
            ("expiry-due.example", IndicatorStatus.Enabled, past),
            ("expiry-review.example", IndicatorStatus.Review, past),
            ("expiry-later.example", IndicatorStatus.Enabled, DateTime.UtcNow.AddDays(1)),
            ("expiry-disabled.example", IndicatorStatus.Disabled, past));

        // One pass of the task's work, run at once.
        await HostedTask<IndicatorsExpiryScheduledTask>(scope).DoWorkAsync(CancellationToken.None);

        var rows = await RowsAsync(scope, "expiry-due.example", "expiry-review.example", "expiry-later.example", "expiry-disabled.example");
        // Enabled and Review rows past their date become Expired. A future date, or a Disabled
        // status, leaves the row as it was.
        Assert.Equal([IndicatorStatus.Expired, IndicatorStatus.Expired, IndicatorStatus.Enabled, IndicatorStatus.Disabled],
            new[] { "expiry-due.example", "expiry-review.example", "expiry-later.example", "expiry-disabled.example" }.Select(v => rows[v].Status));
    }

    [Fact]
    public async Task PurgeTaskDeletesLongExpiredIndicatorsWhenRetentionSaysSo()
    {
        await using var scope = fixture.Host.Scope();
        var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
        // The same task instance is run twice, before and after the setting changes.
        var task = HostedTask<DeleteExpiredIndicatorsScheduledTask>(scope);
        // The defaults: purge on, after 42 days.
        await SeedAsync(scope, 5,
            ("purge-old.example", IndicatorStatus.Expired, DateTime.UtcNow.AddDays(-50)),
            ("purge-recent.example", IndicatorStatus.Expired, DateTime.UtcNow.AddDays(-10)),
            ("purge-active.example", IndicatorStatus.Enabled, DateTime.UtcNow.AddDays(10)));

        await task.DoWorkAsync(CancellationToken.None);
        // Order makes the comparison independent of dictionary order. Only the old expired row was
        // deleted.
        Assert.Equal(["purge-active.example", "purge-recent.example"],
            (await RowsAsync(scope, "purge-old.example", "purge-recent.example", "purge-active.example")).Keys.Order());

        // With the setting off, the purge must keep even a row that qualifies by age.
        Assert.True((await settings.UpdateAppSettingAsync(SettingNames.IndicatorsAlerting.DeleteExpiredIndicators, "false")).Success);
        // The finally block restores the setting, so later tests sharing this database and
        // settings still see purging on.
        try
        {
            // Qualifies by age exactly like the row deleted above.
            await SeedAsync(scope, 5, ("purge-kept.example", IndicatorStatus.Expired, DateTime.UtcNow.AddDays(-50)));
            await task.DoWorkAsync(CancellationToken.None);
            // Still present after the task ran with the purge off.
            Assert.Single(await RowsAsync(scope, "purge-kept.example"));
        }
        finally
        {
            await settings.UpdateAppSettingAsync(SettingNames.IndicatorsAlerting.DeleteExpiredIndicators, "true");
        }
    }

    /// <summary>
    /// The values the query-builder tests seed. Results are narrowed to these, so rows from other
    /// tests cannot change the expected lists.
    /// </summary>
    private static readonly string[] QueryBuilderValues = ["qb-alpha.example", "qb-beta.example", "192.0.2.201", "http://qb-gamma.example/x"];

    /// <summary>
    /// Scores 2, 5, 8 and 10; statuses enabled, disabled, enabled and review; types FQDN, FQDN, IP
    /// and URL. Each value needs its own call, since SeedAsync gives one score to all tuples of a
    /// call.
    /// </summary>
    private static async Task SeedQueryBuilderIndicatorsAsync(AsyncServiceScope scope)
    {
        await SeedAsync(scope, 2, ("qb-alpha.example", IndicatorStatus.Enabled, null));
        await SeedAsync(scope, 5, ("qb-beta.example", IndicatorStatus.Disabled, null));
        await SeedAsync(scope, 8, ("192.0.2.201", IndicatorStatus.Enabled, null));
        await SeedAsync(scope, 10, ("http://qb-gamma.example/x", IndicatorStatus.Review, null));
    }

    /// <summary>
    /// A rules group as the export settings hold it (JSON, enums as numbers), parsed by the
    /// program's polymorphic rule converter.
    /// </summary>
    private static QueryBuilderRulesGroup Rules(string json) =>
        JsonSerializer.Deserialize<QueryBuilderRulesGroup>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web))!;

    /// <summary>
    /// The operator is written as its number. A null value is written as JSON null, which the
    /// IsNull case relies on.
    /// </summary>
    private static string Rule(string field, QueryBuilderRuleOperator op, string? value) =>
        JsonSerializer.Serialize(new { filterFieldId = field, @operator = (int)op, value });

    /// <summary>
    /// Joins rule or nested group JSON under one condition number, so groups can nest to any depth.
    /// </summary>
    private static string Group(QueryBuilderRulesGroupCondition condition, params string[] rules) =>
        $"{{\"condition\":{(int)condition},\"rules\":[{string.Join(",", rules)}]}}";

    /// <summary>
    /// Each case pairs a rule with the seeded values it must select. Between 2 and 8 keeps the
    /// scores 2, 5 and 8, so both bounds are inclusive. NotBetween 3 and 9 keeps 2 and 10, and its
    /// capitalised keys show both spellings are read. In the last case, alpha matches by prefix.
    /// Otherwise a score strictly between 2 and 10 that also contains the IP prefix is needed, and
    /// only the IP row has both.
    /// </summary>
    public static TheoryData<string, string[]> OperatorFamilies => new()
    {
        // equality
        { Rule("indicatorScore", QueryBuilderRuleOperator.Equal, "5"), ["qb-beta.example"] },
        { Rule("indicatorScore", QueryBuilderRuleOperator.NotEqual, "5"), ["qb-alpha.example", "192.0.2.201", "http://qb-gamma.example/x"] },
        { Rule("indicatorValue", QueryBuilderRuleOperator.NotEqual, "qb-alpha.example"), ["qb-beta.example", "192.0.2.201", "http://qb-gamma.example/x"] },
        // comparison
        { Rule("indicatorScore", QueryBuilderRuleOperator.GreaterThan, "5"), ["192.0.2.201", "http://qb-gamma.example/x"] },
        { Rule("indicatorScore", QueryBuilderRuleOperator.GreaterThanOrEqual, "8"), ["192.0.2.201", "http://qb-gamma.example/x"] },
        { Rule("indicatorScore", QueryBuilderRuleOperator.LessThan, "5"), ["qb-alpha.example"] },
        { Rule("indicatorScore", QueryBuilderRuleOperator.LessThanOrEqual, "5"), ["qb-alpha.example", "qb-beta.example"] },
        // range
        { Rule("indicatorScore", QueryBuilderRuleOperator.Between, "{\"value1\":2,\"value2\":8}"), ["qb-alpha.example", "qb-beta.example", "192.0.2.201"] },
        { Rule("indicatorScore", QueryBuilderRuleOperator.NotBetween, "{\"Value1\":3,\"Value2\":9}"), ["qb-alpha.example", "http://qb-gamma.example/x"] },
        // lists
        { Rule("indicatorType", QueryBuilderRuleOperator.In, $"[{(int)IndicatorType.FQDN}]"), ["qb-alpha.example", "qb-beta.example"] },
        { Rule("indicatorType", QueryBuilderRuleOperator.NotIn, $"[{(int)IndicatorType.FQDN},{(int)IndicatorType.URL}]"), ["192.0.2.201"] },
        { Rule("indicatorStatus", QueryBuilderRuleOperator.In, $"[{(int)IndicatorStatus.Disabled},{(int)IndicatorStatus.Review}]"), ["qb-beta.example", "http://qb-gamma.example/x"] },
        { Rule("indicatorStatus", QueryBuilderRuleOperator.NotIn, $"[{(int)IndicatorStatus.Enabled}]"), ["qb-beta.example", "http://qb-gamma.example/x"] },
        // text
        { Rule("indicatorValue", QueryBuilderRuleOperator.BeginsWith, "qb-a"), ["qb-alpha.example"] },
        { Rule("indicatorValue", QueryBuilderRuleOperator.NotBeginsWith, "qb-"), ["192.0.2.201", "http://qb-gamma.example/x"] },
        { Rule("indicatorValue", QueryBuilderRuleOperator.Contains, "gamma"), ["http://qb-gamma.example/x"] },
        { Rule("indicatorValue", QueryBuilderRuleOperator.NotContains, "qb-"), ["192.0.2.201"] },
        { Rule("indicatorValue", QueryBuilderRuleOperator.EndsWith, "beta.example"), ["qb-beta.example"] },
        { Rule("indicatorValue", QueryBuilderRuleOperator.NotEndsWith, ".example"), ["192.0.2.201", "http://qb-gamma.example/x"] },
        // nested groups: FQDN or URL, and (score above 8 or disabled)
        {
            Group(QueryBuilderRulesGroupCondition.AND,
                Rule("indicatorType", QueryBuilderRuleOperator.In, $"[{(int)IndicatorType.FQDN},{(int)IndicatorType.URL}]"),
                Group(QueryBuilderRulesGroupCondition.OR,
                    Rule("indicatorScore", QueryBuilderRuleOperator.GreaterThan, "8"),
                    Rule("indicatorStatus", QueryBuilderRuleOperator.In, $"[{(int)IndicatorStatus.Disabled}]"))),
            ["qb-beta.example", "http://qb-gamma.example/x"]
        },
        {
            Group(QueryBuilderRulesGroupCondition.OR,
                Rule("indicatorValue", QueryBuilderRuleOperator.BeginsWith, "qb-alpha"),
                Group(QueryBuilderRulesGroupCondition.AND,
                    Rule("indicatorScore", QueryBuilderRuleOperator.GreaterThan, "2"),
                    Rule("indicatorScore", QueryBuilderRuleOperator.LessThan, "10"),
                    Group(QueryBuilderRulesGroupCondition.OR, Rule("indicatorValue", QueryBuilderRuleOperator.Contains, "192.0.2")))),
            ["qb-alpha.example", "192.0.2.201"]
        },
    };

    [Theory]
    [MemberData(nameof(OperatorFamilies))]
    public async Task QueryBuilderRulesSelectTheExportRows(string rule, string[] expected)
    {
        await using var scope = fixture.Host.Scope();
        await SeedQueryBuilderIndicatorsAsync(scope);
        // A single rule is wrapped in an AND group, so every case reaches the parser as a group.
        var rules = Rules(rule.Contains("\"rules\"") ? rule : Group(QueryBuilderRulesGroupCondition.AND, rule));

        var result = await scope.ServiceProvider.GetRequiredService<IIndicatorService>().GetIndicatorsForExportsAsync(true, rules, false);

        // Valid rules must not fail the call.
        Assert.True(result.Success, result.ErrorSummary);
        // The Where drops other tests' rows. Both sides are ordered, so only which values come
        // back counts, not their order.
        Assert.Equal(expected.Order(), result.Data!.Select(i => i.Value).Where(QueryBuilderValues.Contains).Order());
    }

    /// <summary>
    /// Each case pairs a bad rule with a fragment of the error it must produce. The cases cover an
    /// unknown field, an operator the value field does not take, non-integer scores, a reversed
    /// range, a range missing its second bound, an empty or invalid type list, a status written as
    /// text, an empty text value and a null check on score.
    /// </summary>
    public static TheoryData<string, string> InvalidRules => new()
    {
        { Rule("indicatorCountry", QueryBuilderRuleOperator.Equal, "de"), "FilterFieldId 'indicatorCountry' is not supported." },
        { Rule("indicatorValue", QueryBuilderRuleOperator.Equal, "qb-alpha.example"), "Operator 'Equal' is not supported for FilterFieldId 'indicatorValue'." },
        { Rule("indicatorScore", QueryBuilderRuleOperator.Equal, "high"), "Value 'high' is not a valid integer." },
        { Rule("indicatorScore", QueryBuilderRuleOperator.Between, "{\"value1\":9,\"value2\":2}"), "First value '9' should be less than second value '2'" },
        { Rule("indicatorScore", QueryBuilderRuleOperator.Between, "{\"value1\":2}"), "Second Value is null" },
        { Rule("indicatorType", QueryBuilderRuleOperator.In, "[]"), "Indicator Type Array should have at least one element." },
        { Rule("indicatorType", QueryBuilderRuleOperator.In, "[42]"), "Value '42' is not a valid IndicatorType enum value." },
        { Rule("indicatorStatus", QueryBuilderRuleOperator.NotIn, "[\"enabled\"]"), "is not a valid Indicator Status" },
        { Rule("indicatorValue", QueryBuilderRuleOperator.Contains, ""), "Value should not be null." },
        { Rule("indicatorScore", QueryBuilderRuleOperator.IsNull, null), "Operator 'IsNull' is not supported for FilterFieldId 'indicatorScore'." },
        // a mistake inside a nested group is found too
        {
            Group(QueryBuilderRulesGroupCondition.OR,
                Rule("indicatorScore", QueryBuilderRuleOperator.Equal, "5"),
                Group(QueryBuilderRulesGroupCondition.AND, Rule("indicatorScore", QueryBuilderRuleOperator.GreaterThan, "5.5"))),
            "Value '5.5' is not a valid integer."
        },
        // a field of another model passes validation but is refused on indicators
        { Rule("idsRuleSid", QueryBuilderRuleOperator.Equal, "2000001"), "FilterFieldId 'idsRuleSid' is not supported on the 'Indicator' model" },
    };

    [Theory]
    [MemberData(nameof(InvalidRules))]
    public async Task QueryBuilderRejectsInvalidRulesAndValues(string rule, string expectedMessage)
    {
        await using var scope = fixture.Host.Scope();
        // Wrapped in an AND group like the valid cases, so the same parsing path is taken.
        var rules = Rules(rule.Contains("\"rules\"") ? rule : Group(QueryBuilderRulesGroupCondition.AND, rule));

        // Nothing is seeded. The rules fail before any row would matter.
        var result = await scope.ServiceProvider.GetRequiredService<IIndicatorService>().GetIndicatorsForExportsAsync(true, rules, false);

        // Invalid rules fail the call with BackendError rather than throwing.
        Assert.Equal((false, ResponseStatus.BackendError), (result.Success, result.StatusCode));
        // The message is matched as a substring, since ErrorSummary may carry more text than the
        // fragment.
        Assert.Contains(expectedMessage, result.ErrorSummary);
    }
}
