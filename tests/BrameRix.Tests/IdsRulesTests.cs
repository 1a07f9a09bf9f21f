/*
 * IDS rules (issue 8): each job runs through IDSRulesController resolved from the program's own
 * container on a fresh MariaDB database, starting from a Suricata rules file the test writes:
 * rules with different actions and protocols, a threshold, a commented line, an empty line and a
 * rule with a syntax error the parser rejects. The change history needs a Professional or
 * Enterprise licence; no key is made, so the history call shows the refusal and the tests read
 * the change rows the history is built from.
 */
using System.IO.Compression;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using BrameRix.Controllers;
using BrameRix.Data;
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Models;
using BrameRix.Services.IDSRuleService;
using BrameRix.Services.ScheduledTasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Host = BrameRix.Models.Host;

namespace BrameRix.Tests;

/// <summary>
/// Each test starts its own Session from StartAsync, so nothing carries over between tests. Rules
/// enter through the controller's import, and results are checked either in the response data or by
/// reading rows straight from the database context.
/// </summary>
public class IdsRulesTests
{
    /// <summary>
    /// The raw string drops its common indent and holds seven lines: one comment, one empty line,
    /// four rules that parse (SIDs 1000001 to 1000004, over tcp, udp and icmp) and SID 1000005,
    /// whose "&lt;-" direction the parser rejects. The counts asserted across the tests (7, 2, 4,
    /// 1), the protocol and classtype lists and the Replace in the first test all depend on this
    /// exact text.
    /// </summary>
    private const string RulesFile = """
        # rules for the IDS rules tests

        alert tcp $EXTERNAL_NET any -> $HOME_NET 22 (msg:"SSH brute force"; flow:to_server; threshold: type limit, track by_src, count 5, seconds 60; classtype:attempted-recon; sid:1000001; rev:1;)
        drop udp $HOME_NET any -> any 53 (msg:"DNS query to evil"; content:"evil"; priority:2; sid:1000002; rev:1;)
        pass icmp any any -> any any (msg:"ICMP allowed"; sid:1000003; rev:2;)
        reject tcp any any -> $HOME_NET 80 (msg:"Web reject"; reference:cve,2021-0001; metadata: policy balanced; target:dest_ip; sid:1000004; rev:1;)
        alert tcp $HOME_NET any <- any any (msg:"Broken direction"; sid:1000005; rev:1;)
        """;

    /// <summary>
    /// A host on a fresh database and a signed-in user. Like a request, each use of Controller or
    /// Service gets its own scope from the container, so no tracked entity outlives its call.
    /// </summary>
    private sealed class Session : IAsyncDisposable
    {
        /// <summary>
        /// Every scope opened for this session, including the one that owns Db, is kept until
        /// DisposeAsync, so services resolved from them stay usable for the rest of the test.
        /// </summary>
        private readonly List<AsyncServiceScope> _scopes = [];
        public required TestHost Host { get; init; }
        public required HttpContext Caller { get; init; }
        /// <summary>
        /// Db lives in the scope handed over by StartAsync and is shared by the whole test, so
        /// reads of rows that may have changed go through RuleAsync, which does not track.
        /// </summary>
        public required BrameRixContext Db { get; init; }

        /// <summary>
        /// Lets a scope created outside the session, such as the one that owns Db, be released with
        /// the others.
        /// </summary>
        public void Own(AsyncServiceScope scope) => _scopes.Add(scope);

        /// <summary>
        /// Opens a fresh scope on every call and records it. Because nothing is disposed before the
        /// end of the test, two reads of Controller never share scoped services.
        /// </summary>
        private IServiceProvider NewScope()
        {
            var scope = Host.Scope();
            _scopes.Add(scope);
            return scope.ServiceProvider;
        }

        public IDSRulesController Controller
        {
            get
            {
                // ActivatorUtilities builds the controller from the scope's services without the
                // controller itself being registered. Setting ControllerContext gives the
                // controller the test principal as its User.
                var controller = ActivatorUtilities.CreateInstance<IDSRulesController>(NewScope());
                controller.ControllerContext = new ControllerContext { HttpContext = Caller };
                return controller;
            }
        }

        /// <summary>
        /// The cast to the concrete type throws InvalidCastException if the registered
        /// implementation is ever a different class.
        /// </summary>
        public IDSRuleService Service => (IDSRuleService)NewScope().GetRequiredService<IIDSRuleService>();

        /// <summary>
        /// Resolves any service from a fresh scope. The notnull constraint matches the one
        /// GetRequiredService places on T.
        /// </summary>
        public T Get<T>() where T : notnull => NewScope().GetRequiredService<T>();

        /// <summary>
        /// The user service reads the caller from IHttpContextAccessor, whose value flows down an
        /// async call chain but not back up, so each test sets it in its own body.
        /// </summary>
        public Session SignedIn()
        {
            // This is set on the root provider's accessor. It returns the session so it can be
            // chained directly onto StartAsync.
            Host.Services.GetRequiredService<IHttpContextAccessor>().HttpContext = Caller;
            return this;
        }

        /// <summary>
        /// Scopes are disposed before the host because they come from the host's container.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            foreach (var scope in _scopes)
                await scope.DisposeAsync();
            Host.Dispose();
        }
    }

    /// <summary>
    /// Starts a host on a fresh database, stores one enabled user and returns a session whose
    /// caller carries that user's Id claim.
    /// </summary>
    private static async Task<Session> StartAsync()
    {
        var host = await new TestHost().StartAsync();
        // This scope is not disposed here because its context becomes Session.Db. Own hands it to
        // the session instead.
        var dbScope = host.Scope();
        var db = dbScope.ServiceProvider.GetRequiredService<BrameRixContext>();
        // The caller, stored as the add would store it; the user service reads the Id claim.
        var user = new User { UserName = "analyst1", Password = "x", Status = UserStatus.Enabled, CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow };
        db.Users.Add(user);
        // Saving first assigns user.Id, which the claim below needs.
        await db.SaveChangesAsync();
        // Because the ClaimsIdentity has an authentication type ("Test"), it reports itself as
        // authenticated. Its one claim holds the stored user's Id as text.
        var caller = new DefaultHttpContext
        {
            User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Id", user.Id.ToString())], "Test"))
        };
        var session = new Session { Host = host, Caller = caller, Db = db };
        session.Own(dbScope);
        return session;
    }

    /// <summary>
    /// Imports one file with fixed statuses: new rules are Enabled and the current revision of a
    /// changed rule becomes Expired. Only the new revision's status, the source name, whether old
    /// revisions are imported, and the file itself can be varied.
    /// </summary>
    private static async Task<ImportRulesFromFileOutputDto> ImportAsync(Session s, string content, string source = "test feed",
        string statusForNewRuleRev = "Enabled", bool importOldRuleRev = false, string fileName = "test.rules", byte[]? file = null)
    {
        // When bytes are given they win and content is ignored. The archive test relies on this,
        // passing "" along with the zip bytes.
        var bytes = file ?? Encoding.UTF8.GetBytes(content);
        // The form file covers the whole stream from offset 0, under the form field name "Files"
        // and the given file name.
        var result = await s.Controller.ImportRulesFromFileAsync(new ImportRulesFromFileInputDto
        {
            Files = [new FormFile(new MemoryStream(bytes), 0, bytes.Length, "Files", fileName)],
            StatusForNewRule = "Enabled",
            StatusForNewRuleRev = statusForNewRuleRev,
            StatusForCurrentRuleRev = "Expired",
            ImportOldRuleRev = importOldRuleRev,
            SourceName = source,
            DeploymentMode = DeploymentMode.Default
        });
        // Data asserts a 2xx status before unwrapping, so a failed import stops the test here and
        // shows the body.
        return Data<ImportRulesFromFileOutputDto>(result);
    }

    /// <summary>
    /// An ObjectResult with no explicit status counts as 200. Any other result type throws with its
    /// type name, so an unexpected result is reported rather than misread.
    /// </summary>
    private static int StatusOf(IActionResult result) => result switch
    {
        ObjectResult o => o.StatusCode ?? 200,
        StatusCodeResult c => c.StatusCode,
        _ => throw new InvalidOperationException(result.GetType().Name)
    };

    /// <summary>The data of the response body, whatever envelope type the result carries.</summary>
    private static T Data<T>(IActionResult result)
    {
        // The message carries the status and the serialized body, so a failing assertion shows the
        // server's own error text.
        Assert.True(StatusOf(result) is >= 200 and < 300, $"HTTP {StatusOf(result)}: {JsonSerializer.Serialize(((ObjectResult)result).Value)}");
        // Serializing to a JsonElement lets the data be read without knowing the envelope type.
        // First throws if the body has no property whose name matches "data" ignoring case.
        var json = JsonSerializer.SerializeToElement(((ObjectResult)result).Value);
        var data = json.EnumerateObject().First(p => p.Name.Equals("data", StringComparison.OrdinalIgnoreCase)).Value;
        // Case-insensitive matching is needed because the default serializer writes property names
        // exactly as the C# members spell them.
        return data.Deserialize<T>(new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
    }

    /// <summary>
    /// Page 1 with 50 rows holds every rule these tests store. Empty filter lists are passed
    /// instead of nulls, and calling Search() with no terms matches every rule.
    /// </summary>
    private static GetIDSRulesInputDto Search(params string[] terms) => new()
    {
        Search = terms, PageNumber = 1, PageSize = 50, CategoryFilter = [], StatusFilter = [], TagsFilter = []
    };

    /// <summary>
    /// AsNoTracking makes each call read the current row instead of an instance already tracked by
    /// Db. SingleAsync throws when no row, or more than one, has the SID and revision.
    /// </summary>
    private static async Task<IDSRule> RuleAsync(Session s, long sid, long rev = 1) =>
        await s.Db.IDSRules.AsNoTracking().Include(r => r.Category).Include(r => r.RuleSources)
            .SingleAsync(r => r.SignatureId == sid && r.SignatureRev == rev);

    /// <summary>
    /// Only Id is set, which is how the bulk actions below name their rules.
    /// </summary>
    private static List<IDSRuleInputDto> Ids(params IDSRule[] rules) => rules.Select(r => new IDSRuleInputDto { Id = r.Id }).ToList();

    // J26: the import reports what it did, stores the rules with their source, and a second import
    // of a changed file adds the new revision and skips the unchanged rules.
    [Fact]
    public async Task ImportReportsNewChangedAndUnchangedRules()
    {
        await using var s = (await StartAsync()).SignedIn();

        var first = await ImportAsync(s, RulesFile);
        // The seven lines trace as 2 commented or empty, 4 parsed and 1 failed, and all 4 parsed
        // rules are new on an empty database.
        Assert.Equal(7, first.TotalNumberOfLines);
        Assert.Equal(2, first.CommentedOrEmptyLines);
        Assert.Equal(4, first.SuccessfullyParsedRules);
        Assert.Equal(1, first.RulesFailedParsing);
        Assert.Equal(4, first.RulesAdded);
        Assert.Equal(0, first.RulesSkipped);
        var ssh = await RuleAsync(s, 1000001);
        Assert.Equal(SignatureStatus.Enabled, ssh.Status);
        Assert.Equal("test feed", Assert.Single(ssh.RuleSources!).Name);
        // The rejected line leaves no row behind.
        Assert.False(await s.Db.IDSRules.AnyAsync(r => r.SignatureId == 1000005));

        // Only the SSH rule changes, from count 5 and rev 1 to count 9 and rev 2. If the search
        // text stopped matching, Replace would return the file unchanged and the second import
        // would add nothing.
        var changed = RulesFile.Replace("count 5, seconds 60; classtype:attempted-recon; sid:1000001; rev:1;", "count 9, seconds 60; classtype:attempted-recon; sid:1000001; rev:2;");
        var second = await ImportAsync(s, changed, source: "second feed");
        // This traces as 1 added (SID 1000001 rev 2) and 3 skipped (the unchanged 1000002 to
        // 1000004). The broken line is counted in neither.
        Assert.Equal(1, second.RulesAdded);
        Assert.Equal(3, second.RulesSkipped);
        // The old revision takes StatusForCurrentRuleRev, which ImportAsync sets to "Expired".
        Assert.Equal(SignatureStatus.Expired, (await RuleAsync(s, 1000001, 1)).Status);
        var rev2 = await RuleAsync(s, 1000001, 2);
        Assert.Equal(SignatureStatus.Enabled, rev2.Status);
        Assert.Equal(9, rev2.SignatureThreshold!.Count);
        // An unchanged rule found in another source gains that source.
        Assert.Equal(["second feed", "test feed"], (await RuleAsync(s, 1000002)).RuleSources!.Select(x => x.Name).Order());
    }

    // J26: an archive is read whatever the case of its name's suffix, and of two lines with one
    // SID and revision the later one is kept.
    [Fact]
    public async Task ImportReadsAnArchiveWhateverTheCaseOfItsName()
    {
        await using var s = (await StartAsync()).SignedIn();
        // The using blocks close the writer and then the archive before ToArray runs, which
        // finishes the zip. leaveOpen keeps the MemoryStream readable afterwards.
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
        using (var writer = new StreamWriter(archive.CreateEntry("feed/a.rules").Open()))
            writer.Write("alert tcp any any -> any 25 (msg:\"first\"; sid:4000001; rev:1;)\nalert tcp any any -> any 25 (msg:\"second\"; sid:4000001; rev:1;)\n");
        // The upper-case ".ZIP" name is still read as an archive. Its two lines share SID 4000001
        // rev 1, so only one rule is added.
        Assert.Equal(1, (await ImportAsync(s, "", fileName: "FEED.ZIP", file: zip.ToArray())).RulesAdded);
        Assert.Equal("second", (await RuleAsync(s, 4000001)).SignatureMessage);
    }

    // J25: search and statistics agree with the file, one rule reads back, and the change history
    // is refused without a Professional or Enterprise licence.
    [Fact]
    public async Task SearchStatsAndOneRuleAgreeWithTheFile()
    {
        await using var s = (await StartAsync()).SignedIn();
        await ImportAsync(s, RulesFile);

        var all = Data<GetIDSRulesOutputDto>(await s.Controller.GetIDSRulesAsync(Search()));
        // Four rules, because SID 1000005 was never stored.
        Assert.Equal(4, all.TotalIDSRulesCount);
        Assert.Equal([1000001, 1000002, 1000003, 1000004], all.IDSRules.Select(r => r.SignatureId).Order());

        var tcp = Search();
        // Only Type, Name and Value are set on the tag used as a filter.
        tcp.TagsFilter = [new RuleTagDto { Type = RuleAttributeType.RuleProtocol, Name = "protocol", Value = "tcp" }];
        var tcpRules = Data<GetIDSRulesOutputDto>(await s.Controller.GetIDSRulesAsync(tcp));
        // Of the four rules, only 1000001 and 1000004 are tcp. 1000002 is udp and 1000003 is icmp.
        Assert.Equal([1000001, 1000004], tcpRules.IDSRules.Select(r => r.SignatureId).Order());
        Assert.Equal(2, tcpRules.SearchResultIDSRulesCount);
        // "evil" appears only in the msg and content of SID 1000002.
        var dns = Data<GetIDSRulesOutputDto>(await s.Controller.GetIDSRulesAsync(Search("evil")));
        Assert.Equal(1000002, Assert.Single(dns.IDSRules).SignatureId);

        var stats = Data<GetIDSRulesStatsOutputDto>(await s.Controller.GetIDSRulesStatsAsync());
        // Only the SSH rule declares a classtype.
        Assert.Equal(["attempted-recon"], stats.Classtypes);
        Assert.Equal(["icmp", "tcp", "udp"], stats.Attributes.Where(a => a.Type == RuleAttributeType.RuleProtocol).Select(a => a.Value).Order());
        // The rule's "metadata: policy balanced" appears as a metadata attribute labelled
        // "policy:balanced".
        Assert.Contains(stats.Attributes, a => a.Type == RuleAttributeType.RuleMetadata && a.Label == "policy:balanced");

        var ssh = await RuleAsync(s, 1000001);
        var one = Data<IDSRuleOutputDto>(await s.Controller.GetIDSRuleAsync(ssh.Id));
        Assert.Equal("SSH brute force", one.SignatureMessage);
        Assert.Equal("limit", one.SignatureThreshold!.Type);
        // The fresh database holds only four rules, so ssh.Id + 1000 is expected to match none of
        // them.
        Assert.Equal(404, StatusOf(await s.Controller.GetIDSRuleAsync(ssh.Id + 1000)));

        // No licence key is created, so the history endpoint answers 403.
        Assert.Equal(403, StatusOf(await s.Controller.GetRuleHistory(1000001)));
    }

    // Export filter: a tags In filter selects the rules holding any of the listed tags.
    [Fact]
    public async Task ExportFilterOnTagsSelectsRulesHoldingAnyListedTag()
    {
        await using var s = (await StartAsync()).SignedIn();
        await ImportAsync(s, RulesFile);
        // The tags are serialized into a string because the filter rule's value field carries them
        // as JSON text.
        var tags = JsonSerializer.Serialize(new[] { new { name = "protocol", value = "tcp" }, new { name = "classtype", value = "attempted-recon" } });
        // "@operator" escapes the C# keyword, and the enum is sent as its number.
        var rule = JsonSerializer.Serialize(new { filterFieldId = "idsRuleTags", @operator = (int)BrameRix.Models.QueryBuilder.QueryBuilderRuleOperator.In, value = tags });
        // Web defaults read the camel-case property names written above.
        var filter = JsonSerializer.Deserialize<BrameRix.Models.QueryBuilder.QueryBuilderRulesGroup>($"{{\"condition\":1,\"rules\":[{rule}]}}", new JsonSerializerOptions(JsonSerializerDefaults.Web))!;

        var selected = await s.Service.GetIDSRulesForExportsCountAndLastUpdateAsync(true, filter);
        Assert.True(selected.Success, selected.ErrorSummary);
        // Two rules match: 1000001 (tcp and attempted-recon) and 1000004 (tcp). The In operator
        // needs only one listed tag, and 1000001 is still counted once.
        Assert.Equal(2, selected.Data!.ItemsCount);
    }

    // J27: a new rule is written with an override, then edited; the edit is recorded as one
    // change session, and a rule the parser rejects is refused.
    [Fact]
    public async Task WriteANewRuleAndEditIt()
    {
        await using var s = (await StartAsync()).SignedIn();
        // The source text says alert, so the requested "drop" action is stored as an override
        // rather than replacing the text.
        var added = Data<IDSRuleOutputDto>(await s.Controller.AddNewIDSRuleAsync(new NewIDSRuleInputDto
        {
            SignatureSourceCode = "alert tcp any any -> any 443 (msg:\"TLS probe\"; sid:2000001; rev:1;)",
            SignatureAction = "drop",
            Status = SignatureStatus.Review,
            DeploymentMode = DeploymentMode.Default
        }));
        Assert.Equal("drop", added.SignatureActionOverride);
        // A rule written by hand lists the signed-in user's name as its source.
        Assert.Equal("analyst1", Assert.Single(added.RuleSources).Name);
        // This rule has no msg. Dividing by 100 and multiplying back turns any 4xx into 400, so
        // any client error status passes, for example 422 gives 400.
        Assert.Equal(400, StatusOf(await s.Controller.AddNewIDSRuleAsync(new NewIDSRuleInputDto
        {
            SignatureSourceCode = "alert tcp any any -> any 443 (sid:2000002;)",
            Status = SignatureStatus.Review,
            DeploymentMode = DeploymentMode.Default
        })) / 100 * 100);

        // The edit changes the port from 443 to 8443, sets priority override 3, moves the status
        // from Review to Enabled and sends no action, which is why the action override is gone
        // afterwards.
        var edit = await s.Controller.UpdateIDSRuleAsync(added.Id, new UpdateIDSRuleInputDto
        {
            SignatureSourceCode = "alert tcp any any -> any 8443 (msg:\"TLS probe\"; sid:2000001; rev:1;)",
            SignaturePriorityOverride = 3,
            Status = SignatureStatus.Enabled,
            RuleAttributes = [],
            DeploymentMode = DeploymentMode.Default
        });
        Assert.True(Data<bool>(edit));
        var rule = await RuleAsync(s, 2000001);
        Assert.Contains("8443", rule.SignatureSourceCode);
        Assert.Equal(3, rule.SignaturePriorityOverride);
        Assert.Null(rule.SignatureActionOverride);
        var session = await s.Db.RuleChanges.Where(c => c.SignatureId == 2000001 && c.ChangeType == RuleChangeType.RuleRevisionUpdated).ToListAsync();
        // All four changed items share one correlation id.
        Assert.Single(session.Select(c => c.ChangesCorrelationId).Distinct());
        // Order() sorts by enum value, so the expected list must be written in the enum's declared
        // order.
        Assert.Equal([RuleChangedItem.SourceCode, RuleChangedItem.ActionOverrideSettings, RuleChangedItem.PriorityOverrideSettings, RuleChangedItem.Status],
            session.Select(c => c.ChangedItem).Order());
        Assert.All(session, c => Assert.Equal("analyst1", c.CreatedBy));

        // An edit that raises the revision records its changes under the new revision.
        Assert.True(Data<bool>(await s.Controller.UpdateIDSRuleAsync(added.Id, new UpdateIDSRuleInputDto
        {
            SignatureSourceCode = "alert tcp any any -> any 8443 (msg:\"TLS probe\"; sid:2000001; rev:2;)",
            SignaturePriorityOverride = 3, Status = SignatureStatus.Enabled, RuleAttributes = [], DeploymentMode = DeploymentMode.Default
        })));
        // SingleAsync requires exactly one source-code row whose new value contains "rev:2", and
        // that row is filed under revision 2.
        Assert.Equal(2, (await s.Db.RuleChanges.SingleAsync(c => c.SignatureId == 2000001 && c.ChangedItem == RuleChangedItem.SourceCode && c.NewValue!.Contains("rev:2"))).SignatureRev);
    }

    // J28: enable, disable, expire, set to review and delete, each recorded in the change rows.
    [Fact]
    public async Task ChangeStatusAndDeleteRules()
    {
        await using var s = (await StartAsync()).SignedIn();
        await ImportAsync(s, RulesFile);
        var ssh = await RuleAsync(s, 1000001);
        var dns = await RuleAsync(s, 1000002);

        // Both rules go from Enabled to Disabled in one call.
        Assert.True(Data<bool>(await s.Controller.DisableRuleAsync(new IDSRulesActionInputDto { Rules = Ids(ssh, dns) })));
        Assert.Equal(SignatureStatus.Disabled, (await RuleAsync(s, 1000002)).Status);
        Assert.True(Data<bool>(await s.Controller.ExpireRuleAsync(new IDSRulesActionInputDto { Rules = Ids(ssh) })));
        Assert.True(Data<bool>(await s.Controller.SetRuleStatusToReviewAsync(new IDSRulesActionInputDto { Rules = Ids(dns) })));
        Assert.True(Data<bool>(await s.Controller.EnableRuleAsync(new IDSRulesActionInputDto { Rules = Ids(dns) })));
        Assert.Equal(SignatureStatus.Expired, (await RuleAsync(s, 1000001)).Status);
        Assert.Equal(SignatureStatus.Enabled, (await RuleAsync(s, 1000002)).Status);
        // Exactly three Status rows exist, in insertion order, so adding the rule at import
        // records none under Status.
        Assert.Equal(["Disabled", "Review", "Enabled"], await s.Db.RuleChanges.Where(c => c.SignatureId == 1000002 && c.ChangedItem == RuleChangedItem.Status)
            .OrderBy(c => c.Id).Select(c => c.NewValue).ToListAsync());

        var searchAll = Search("icmp");
        // Instead of a Rules list, the action applies to every rule matching "icmp", which is only
        // SID 1000003.
        Assert.True(Data<bool>(await s.Controller.DeleteRuleAsync(new IDSRulesActionInputDto { ApplyActionOnAllSearchResults = true, SearchParameters = searchAll })));
        Assert.False(await s.Db.IDSRules.AnyAsync(r => r.SignatureId == 1000003));
        // The deletion row outlives the rule because change rows are found by SignatureId.
        Assert.True(await s.Db.RuleChanges.AnyAsync(c => c.SignatureId == 1000003 && c.ChangeType == RuleChangeType.RuleRevisionDeleted));
        // An empty Rules list with ApplyActionOnAllSearchResults left false is refused.
        Assert.Equal(400, StatusOf(await s.Controller.DeleteRuleAsync(new IDSRulesActionInputDto { Rules = [] })));
    }

    // J29: bulk changes of action, priority, target, threshold and deployment settings set the
    // overrides, and a value equal to the rule's own text leaves no override.
    [Fact]
    public async Task BulkChangeActionPriorityTargetThresholdAndDeployment()
    {
        await using var s = (await StartAsync()).SignedIn();
        await ImportAsync(s, RulesFile);
        var ssh = await RuleAsync(s, 1000001);
        var web = await RuleAsync(s, 1000004);

        // Both rules get the "drop" override: the SSH rule's own action is alert and the web
        // rule's is reject.
        Assert.True(Data<bool>(await s.Controller.ChangeIDSRulesActionAsync(new ChangeIDSRulesActionInputDto { RuleAction = "drop", Rules = Ids(ssh, web) })));
        Assert.True(Data<bool>(await s.Controller.ChangeIDSRulesPriorityAsync(new ChangeIdsRulesPriorityInputDto { RulePriority = 1, Rules = Ids(ssh) })));
        // A priority of 300 is refused, and the rule keeps the priority 1 set just before.
        Assert.Equal(400, StatusOf(await s.Controller.ChangeIDSRulesPriorityAsync(new ChangeIdsRulesPriorityInputDto { RulePriority = 300, Rules = Ids(ssh) })));
        // The web rule already declares target:dest_ip, so only the SSH rule gains a target
        // override, as the assertions below show.
        Assert.True(Data<bool>(await s.Controller.ChangeIDSRulesTargetAsync(new ChangeIdsRulesTargetInputDto { RuleTarget = "dest_ip", Rules = Ids(ssh, web) })));
        Assert.True(Data<bool>(await s.Controller.ChangeIDSRulesThresholdAsync(new ChangeIdsRulesThresholdInputDto
        {
            RuleThreshold = new SignatureThresholdInputDto { Type = "threshold", Track = "by_dst", Count = 10, Seconds = 30 },
            Rules = Ids(ssh)
        })));

        // The rules are reloaded because the copies read before the bulk calls are stale.
        ssh = await RuleAsync(s, 1000001);
        web = await RuleAsync(s, 1000004);
        Assert.Equal("drop", ssh.SignatureActionOverride);
        Assert.Equal("drop", web.SignatureActionOverride);
        Assert.Equal(1, ssh.SignaturePriorityOverride);
        Assert.Equal("dest_ip", ssh.SignatureTargetOverride);
        Assert.Null(web.SignatureTargetOverride);
        Assert.Equal(("threshold", "by_dst", 10L), (ssh.SignatureThresholdOverride!.Type, ssh.SignatureThresholdOverride.Track, ssh.SignatureThresholdOverride.Count!.Value));
        // Asking for the rule's own action again drops the override.
        Assert.True(Data<bool>(await s.Controller.ChangeIDSRulesActionAsync(new ChangeIDSRulesActionInputDto { RuleAction = "reject", Rules = Ids(web) })));
        // "reject" is the web rule's own action, so the override is cleared rather than stored.
        Assert.Null((await RuleAsync(s, 1000004)).SignatureActionOverride);
        var dns = await RuleAsync(s, 1000002);
        // The DNS rule's text says priority:2. Setting 1 stores an override, and setting 2
        // afterwards clears it.
        Assert.True(Data<bool>(await s.Controller.ChangeIDSRulesPriorityAsync(new ChangeIdsRulesPriorityInputDto { RulePriority = 1, Rules = Ids(dns) })));
        Assert.True(Data<bool>(await s.Controller.ChangeIDSRulesPriorityAsync(new ChangeIdsRulesPriorityInputDto { RulePriority = 2, Rules = Ids(dns) })));
        Assert.Null((await RuleAsync(s, 1000002)).SignaturePriorityOverride);

        // ResetToDefault clears the action override without any RuleAction being given.
        Assert.True(Data<bool>(await s.Controller.ChangeIDSRulesActionAsync(new ChangeIDSRulesActionInputDto { ResetToDefault = true, Rules = Ids(ssh, web) })));
        Assert.Null((await RuleAsync(s, 1000001)).SignatureActionOverride);

        // Both policies are NotDeployed, so the template by itself places the rule nowhere.
        var template = Data<IdsRuleDeploymentTemplateOutputDto>(await s.Controller.CreateIdsRuleDeploymentTemplateAsync(new CreateIdsRuleDeploymentTemplateInputDto
        {
            Name = "nowhere", NewClusterPolicy = NewClusterDeploymentPolicy.NotDeployed, NewResourcePolicy = NewResourceDeploymentPolicy.NotDeployed
        }));
        Assert.True(Data<bool>(await s.Controller.ChangeIdsRulesDeploymentSettingsAsync(new ChangeIdsRulesDeploymentSettingsInputDto
        {
            DeploymentMode = DeploymentMode.Custom, DeploymentTemplate = new IdsRuleDeploymentTemplateInputDto { Id = template.Id }, Rules = Ids(web)
        })));
        Assert.Equal(template.Id, (await RuleAsync(s, 1000004)).DeploymentTemplateId);
        // SingleAsync requires exactly one deployment-settings row for the web rule, holding the
        // mode and template name as text.
        Assert.Equal("Custom DeploymentTemplate: nowhere", await s.Db.RuleChanges
            .Where(c => c.SignatureId == 1000004 && c.ChangedItem == RuleChangedItem.DeploymentSettings).Select(c => c.NewValue).SingleAsync());
        var other = Data<IdsRuleDeploymentTemplateOutputDto>(await s.Controller.CreateIdsRuleDeploymentTemplateAsync(new CreateIdsRuleDeploymentTemplateInputDto
        {
            Name = "other", NewClusterPolicy = NewClusterDeploymentPolicy.NotDeployed, NewResourcePolicy = NewResourceDeploymentPolicy.NotDeployed
        }));
        // Back to Default: a template sent along does not stay linked to the rule.
        Assert.True(Data<bool>(await s.Controller.ChangeIdsRulesDeploymentSettingsAsync(new ChangeIdsRulesDeploymentSettingsInputDto
        {
            DeploymentMode = DeploymentMode.Default, DeploymentTemplate = new IdsRuleDeploymentTemplateInputDto { Id = other.Id }, Rules = Ids(web)
        })));
        // Default mode unlinks the rule even though a template id was sent along.
        Assert.Null((await RuleAsync(s, 1000004)).DeploymentTemplateId);
    }

    // J30: categories are added, rules moved into one, changed, taken out, and a category deleted.
    [Fact]
    public async Task OrganiseRulesIntoCategories()
    {
        await using var s = (await StartAsync()).SignedIn();
        await ImportAsync(s, RulesFile);
        var ssh = await RuleAsync(s, 1000001);
        var dns = await RuleAsync(s, 1000002);

        Assert.True(Data<bool>(await s.Controller.AddNewCategoryAsync(new CategoryInputDto { Name = "Remote access" })));
        Assert.True(Data<bool>(await s.Controller.AddNewCategoryAsync(new CategoryInputDto { Name = "Lookups" })));
        // A second category with an existing name is refused.
        Assert.Equal(400, StatusOf(await s.Controller.AddNewCategoryAsync(new CategoryInputDto { Name = "Lookups" })));
        var remote = await s.Db.Categories.SingleAsync(c => c.Name == "Remote access");
        var lookups = await s.Db.Categories.SingleAsync(c => c.Name == "Lookups");

        // Both rules move into Remote access. Then the DNS rule alone is switched to Lookups.
        Assert.True(Data<bool>(await s.Controller.MoveIDSRulesToCategoryAsync(new MoveIDSRulesToCategoryInputDto { CategoryId = remote.Id, Rules = Ids(ssh, dns) })));
        Assert.True(Data<bool>(await s.Controller.ChangeIDSRulesCategoryAsync(new ChangeIDSRulesCategoryInputDto { CategoryId = lookups.Id, Rules = Ids(dns) })));
        Assert.Equal("Remote access", (await RuleAsync(s, 1000001)).Category!.Name);
        Assert.Equal("Lookups", (await RuleAsync(s, 1000002)).Category!.Name);
        var inRemote = Search();
        // The category filter needs only the Id of each category.
        inRemote.CategoryFilter = [new CategoryOutputDto { Id = remote.Id }];
        Assert.Equal(1000001, Assert.Single(Data<GetIDSRulesOutputDto>(await s.Controller.GetIDSRulesAsync(inRemote)).IDSRules).SignatureId);

        // Taking a rule out of its category leaves CategoryId null. The rule itself stays.
        Assert.True(Data<bool>(await s.Controller.RemoveIDSRulesFromCategoryAsync(new IDSRulesActionInputDto { Rules = Ids(ssh) })));
        Assert.Null((await RuleAsync(s, 1000001)).CategoryId);
        // Deleting Lookups detaches the DNS rule from it instead of deleting the rule.
        Assert.True(Data<bool>(await s.Controller.DeleteCategoryAsync(new CategoryInputDto { Id = lookups.Id })));
        Assert.Null((await RuleAsync(s, 1000002)).CategoryId);
        Assert.False(await s.Db.Categories.AnyAsync(c => c.Id == lookups.Id));
        // OldValue traces the DNS rule's category before each change: none before the move, Remote
        // access before the switch, and Lookups before the deletion cleared it.
        Assert.Equal([null, "Remote access", "Lookups"], await s.Db.RuleChanges.Where(c => c.SignatureId == 1000002 && c.ChangedItem == RuleChangedItem.Category)
            .OrderBy(c => c.Id).Select(c => c.OldValue).ToListAsync());
    }

    // J31: templates are listed, read (with their links' host, conf group and cluster), created,
    // updated and deleted with their links (not while a rule uses one), and a template applies
    // where it says: its instance gets the rule, another instance does not.
    [Fact]
    public async Task DeploymentTemplatesApplyWhereTheySay()
    {
        await using var s = (await StartAsync()).SignedIn();
        await ImportAsync(s, RulesFile);
        // This adds the edge and core instances. Only edge is named in the template below.
        var (included, other) = await TwoInstancesAsync(s.Db);

        var created = Data<IdsRuleDeploymentTemplateOutputDto>(await s.Controller.CreateIdsRuleDeploymentTemplateAsync(new CreateIdsRuleDeploymentTemplateInputDto
        {
            Name = "edge only", NewClusterPolicy = NewClusterDeploymentPolicy.NotDeployed, NewResourcePolicy = NewResourceDeploymentPolicy.NotDeployed
        }));
        // The `is` pattern passes only when the returned template carries the new description.
        Assert.True(Data<IdsRuleDeploymentTemplateOutputDto>(await s.Controller.UpdateIdsRuleDeploymentTemplateAsync(created.Id, new UpdateIdsRuleDeploymentTemplateInputDto
        {
            Description = "only the edge sensor",
            InstanceRelationships = [new BaseDeploymentRelationshipDto { ResourceId = included.Id, RelationshipType = DeploymentRelationshipType.Include }]
        })) is { Description: "only the edge sensor" });
        // The database is fresh, so the one listed template must be the one created here.
        Assert.Equal("edge only", Assert.Single(Data<List<IdsRuleDeploymentTemplateOutputDto>>(await s.Controller.GetAvailableIdsRuleDeploymentTemplatesAsync())).Name);
        var one = Data<IdsRuleDeploymentTemplateOutputDto>(await s.Controller.GetIdsRuleDeploymentTemplateAsync(created.Id));
        Assert.Equal("only the edge sensor", one.Description);
        // The single link reports the host FQDN, the conf group name and the cluster name stored
        // by TwoInstancesAsync.
        Assert.True(Assert.Single(one.InstanceRelationships!) is { HostFQDN: "sensor1.lab", ConfGroupName: "sensors", ClusterName: "lab" });

        var ssh = await RuleAsync(s, 1000001);
        Assert.True(Data<bool>(await s.Controller.ChangeIdsRulesDeploymentSettingsAsync(new ChangeIdsRulesDeploymentSettingsInputDto
        {
            DeploymentMode = DeploymentMode.Custom, DeploymentTemplate = new IdsRuleDeploymentTemplateInputDto { Id = created.Id }, Rules = Ids(ssh)
        })));
        // The app settings are read once and reused for both instances.
        var settings = (await s.Get<BrameRix.Services.SettingsService.ISettingsService>().GetAppSettingsAsync()).Data!;
        // Asks the service for the enabled, transformed rules of one instance and reads the
        // returned payload as text.
        async Task<string> RulesFor(HostServiceInstance instance)
        {
            var payload = (await s.Service.GetEnabledAndTransformedIDSRulesAsync(settings, $"instance_{instance.Id}", false, [], instance, null, DateTime.UtcNow)).Data!;
            return await payload.ReadAsStringAsync();
        }
        // The SSH rule reaches edge through the template's Include link and stays away from core.
        // The DNS rule, still in Default mode, reaches core.
        Assert.Contains("sid:1000001", await RulesFor(included));
        Assert.DoesNotContain("sid:1000001", await RulesFor(other));
        Assert.Contains("sid:1000002", await RulesFor(other));

        // Deletion is refused while the SSH rule still uses the template, so the rule is first set
        // back to Default.
        Assert.Equal(400, StatusOf(await s.Controller.DeleteIdsRuleDeploymentTemplateAsync(created.Id)));
        Assert.True(Data<bool>(await s.Controller.ChangeIdsRulesDeploymentSettingsAsync(new ChangeIdsRulesDeploymentSettingsInputDto
        {
            DeploymentMode = DeploymentMode.Default, Rules = Ids(ssh)
        })));
        // Its link to the instance goes with it.
        Assert.True(Data<bool>(await s.Controller.DeleteIdsRuleDeploymentTemplateAsync(created.Id)));
        // After deletion the template is gone.
        Assert.Equal(404, StatusOf(await s.Controller.GetIdsRuleDeploymentTemplateAsync(created.Id)));
    }

    // J49: the daily task purges rules expired longer ago than the retention setting says, and
    // keeps recently expired and enabled ones, recording each purge in the change rows.
    [Fact]
    public async Task PurgeLongExpiredRules()
    {
        await using var s = (await StartAsync()).SignedIn();
        await ImportAsync(s, RulesFile);
        // This is 200 days before now, far older than the 10 days used for the rule that is kept.
        var longAgo = DateTime.UtcNow.AddDays(-200);
        // ExecuteUpdateAsync writes straight to the database without the change tracker and
        // without recording change rows.
        await s.Db.IDSRules.Where(r => r.SignatureId == 1000001)
            .ExecuteUpdateAsync(x => x.SetProperty(r => r.Status, SignatureStatus.Expired).SetProperty(r => r.UpdatedAt, longAgo));
        await s.Db.IDSRules.Where(r => r.SignatureId == 1000002)
            .ExecuteUpdateAsync(x => x.SetProperty(r => r.Status, SignatureStatus.Expired).SetProperty(r => r.UpdatedAt, DateTime.UtcNow.AddDays(-10)));
        // This rule keeps its Enabled status and only its UpdatedAt is aged, so an old date alone
        // must not get it purged.
        await s.Db.IDSRules.Where(r => r.SignatureId == 1000003).ExecuteUpdateAsync(x => x.SetProperty(r => r.UpdatedAt, longAgo));

        // The task is taken from the registered hosted services. Single requires exactly one of
        // this type.
        var task = s.Host.Services.GetServices<IHostedService>().OfType<DeleteExpiredRulesScheduledTask>().Single();
        // The work is run directly instead of waiting for the task's schedule.
        await task.DoWorkAsync(CancellationToken.None);

        // Only the rule expired 200 days ago goes. The test thus expects the fresh database's
        // retention setting to fall between 10 and 200 days.
        Assert.Equal([1000002, 1000003, 1000004], await s.Db.IDSRules.Select(r => r.SignatureId).OrderBy(x => x).ToListAsync());
        // Exactly one deletion row exists, attributed to the system cleanup rather than the
        // signed-in user.
        var purge = await s.Db.RuleChanges.SingleAsync(c => c.ChangeType == RuleChangeType.RuleRevisionDeleted);
        Assert.Equal((1000001L, "System: Expired Rules Cleanup"), (purge.SignatureId, purge.CreatedBy));
    }

    // Parser rules: the header fields, options, threshold and attributes are read from the text;
    // comments and empty lines are told apart from errors, and each error names what is wrong.
    [Fact]
    public async Task ParserReadsRulesAndNamesWhatIsWrong()
    {
        await using var s = (await StartAsync()).SignedIn();
        // The text has leading spaces, bracketed address and port lists, escaped quotes in msg, a
        // backoff threshold, two references and two metadata pairs, and no rev option.
        var parsed = s.Service.ParseIDSRule("  alert tcp [$HOME_NET, !10.0.0.1] any -> $EXTERNAL_NET [80, 443] (msg:\"Web \\\"quoted\\\" out\"; threshold: type backoff, track by_flow, count 1, multiplier 10; reference:cve,2001-0001; reference:url,example.org; metadata: former_category POLICY, signature_severity Minor; classtype:policy-violation; priority:3; target:src_ip; sid:42; )");
        Assert.True(parsed.Success, parsed.ErrorSummary);
        var (rule, attributes, _) = parsed.Data;
        // With no rev option in the text, the revision comes back as 1.
        Assert.Equal((42L, 1L, "alert", "policy-violation", 3L, "src_ip"), (rule.SignatureId, rule.SignatureRev, rule.SignatureAction, rule.SignatureClasstype, rule.SignaturePriority!.Value, rule.SignatureTarget));
        Assert.Equal(("backoff", "by_flow", 1L, 10L), (rule.SignatureThreshold!.Type, rule.SignatureThreshold.Track, rule.SignatureThreshold.Count!.Value, rule.SignatureThreshold.Multiplier!.Value));
        Assert.Equal(["former_category:POLICY", "signature_severity:Minor"], attributes.Where(a => a.Type == RuleAttributeType.RuleMetadata).Select(a => $"{a.Name}:{a.Value}"));
        Assert.Equal(["cve:2001-0001", "url:example.org"], attributes.Where(a => a.Type == RuleAttributeType.RuleReference).Select(a => $"{a.Name}:{a.Value}"));

        // Comment and empty lines return their own status codes rather than parse errors.
        Assert.Equal(BrameRix.Infrastructure.ResponseHandler.ResponseStatus.CommentedLine, s.Service.ParseIDSRule("# alert tcp any any -> any any (msg:\"x\"; sid:1;)").StatusCode);
        Assert.Equal(BrameRix.Infrastructure.ResponseHandler.ResponseStatus.EmptyLine, s.Service.ParseIDSRule("   ").StatusCode);
        // Returns only the error summary of a parse.
        string Why(string text) => s.Service.ParseIDSRule(text).ErrorSummary!;
        Assert.Contains("Action", Why("alrt tcp any any -> any any (msg:\"x\"; sid:1;)"));
        Assert.Contains("Direction", Why("alert tcp any any <- any any (msg:\"x\"; sid:1;)"));
        Assert.Contains("Options", Why("alert tcp any any -> any any msg:x sid:1"));
        // The missing-SID and empty-message errors are checked word for word, so changing their
        // text in the service breaks these asserts.
        Assert.Equal("IDS Rule Has no SID defined", Why("alert tcp any any -> any any (msg:\"x\";)"));
        Assert.Equal("IDS Rule Has empty Message defined", Why("alert tcp any any -> any any (msg:\" \"; sid:1;)"));
    }

    // Classifier rules: the same SID and revision is skipped, a lower revision is added only when
    // old revisions are imported, and then as Expired; KeepCurrentStatus carries the status over.
    [Fact]
    public async Task ClassifierSortsRevisionsOfASignature()
    {
        await using var s = (await StartAsync()).SignedIn();
        const string rev2 = "alert tcp any any -> any 25 (msg:\"Mail\"; sid:3000001; rev:2;)";
        await ImportAsync(s, rev2);
        // The status is Disabled so that KeepCurrentStatus has something to carry over later.
        await s.Controller.DisableRuleAsync(new IDSRulesActionInputDto { Rules = Ids(await RuleAsync(s, 3000001, 2)) });

        var same = await ImportAsync(s, rev2);
        // The same SID and revision trace as 0 added and 1 skipped.
        Assert.Equal((0L, 1L), (same.RulesAdded, same.RulesSkipped));
        var older = rev2.Replace("rev:2", "rev:1");
        // Without ImportOldRuleRev, a lower revision is neither added nor stored.
        Assert.Equal(0, (await ImportAsync(s, older)).RulesAdded);
        Assert.False(await s.Db.IDSRules.AnyAsync(r => r.SignatureId == 3000001 && r.SignatureRev == 1));
        Assert.Equal(1, (await ImportAsync(s, older, importOldRuleRev: true)).RulesAdded);
        // The old revision comes in as Expired even though ImportAsync asks for Enabled new rules.
        Assert.Equal(SignatureStatus.Expired, (await RuleAsync(s, 3000001, 1)).Status);
        // The old revision still gets its attributes, such as the tcp protocol.
        Assert.True(await s.Db.RuleAttributes.AnyAsync(a => a.IDSRule.SignatureId == 3000001 && a.IDSRule.SignatureRev == 1 && a.Value == "tcp"));

        Assert.Equal(1, (await ImportAsync(s, rev2.Replace("rev:2", "rev:3"), statusForNewRuleRev: "KeepCurrentStatus")).RulesAdded);
        // Revision 3 takes the Disabled status from revision 2, and revision 2 becomes Expired.
        Assert.Equal(SignatureStatus.Disabled, (await RuleAsync(s, 3000001, 3)).Status);
        Assert.Equal(SignatureStatus.Expired, (await RuleAsync(s, 3000001, 2)).Status);
        // The add rows, in insertion order, are the first add, the older revision and the newer
        // revision.
        Assert.Equal([RuleChangeType.NewRuleAdded, RuleChangeType.OldRuleRevisionAdded, RuleChangeType.NewRuleRevisionAdded],
            await s.Db.RuleChanges.Where(c => c.SignatureId == 3000001 && c.ChangedItem == RuleChangedItem.RuleOrRevisionAddedOrDeleted).OrderBy(c => c.Id).Select(c => c.ChangeType).ToListAsync());
    }

    // Change-history rule: the history is built from change rows grouped per edit session; without
    // a Professional or Enterprise licence the endpoint refuses before reading anything.
    [Fact]
    public async Task ChangeHistoryNeedsProfessionalOrEnterpriseAndGroupsEditSessions()
    {
        await using var s = (await StartAsync()).SignedIn();
        await ImportAsync(s, RulesFile);
        var ssh = await RuleAsync(s, 1000001);
        await s.Controller.ChangeIDSRulesPriorityAsync(new ChangeIdsRulesPriorityInputDto { RulePriority = 4, Rules = Ids(ssh) });
        await s.Controller.ChangeIDSRulesTargetAsync(new ChangeIdsRulesTargetInputDto { RuleTarget = "src_ip", Rules = Ids(ssh) });

        // Rows are counted per correlation id: the import's add row, the priority change and the
        // target change each form their own session of one row.
        var sessions = await s.Db.RuleChanges.Where(c => c.SignatureId == 1000001).GroupBy(c => c.ChangesCorrelationId).Select(g => g.Count()).ToListAsync();
        Assert.Equal([1, 1, 1], sessions);
        var refused = await s.Controller.GetRuleHistory(1000001);
        Assert.Equal(403, StatusOf(refused));
        // The refusal body names the licence editions the history needs.
        Assert.Contains("Professional and Enterprise", JsonSerializer.Serialize(((ObjectResult)refused).Value));
    }

    /// <summary>Two sensor instances in one cluster, stored as the cluster and host jobs would store them.</summary>
    private static async Task<(HostServiceInstance Included, HostServiceInstance Other)> TwoInstancesAsync(BrameRixContext db)
    {
        // Cluster, group and host are reached through navigation properties, so adding the two
        // instances stores the whole graph.
        var cluster = new Cluster { Name = "lab", SSHUserAccount = "bramerix", CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow };
        var group = new ConfGroup { Name = "sensors", Cluster = cluster, CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow };
        var host = new Host { FQDN = "sensor1.lab", ConfGroup = group, CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow };
        var edge = new HostServiceInstance { Name = "edge", TargetSoftwareName = "Suricata", Host = host, CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow };
        // Both instances sit on the same host, so a template can only tell them apart by instance.
        var core = new HostServiceInstance { Name = "core", TargetSoftwareName = "Suricata", Host = host, CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow };
        db.AddRange(edge, core);
        // Saving assigns the instance Ids that the template links and the rules lookup use.
        await db.SaveChangesAsync();
        return (edge, core);
    }
}
