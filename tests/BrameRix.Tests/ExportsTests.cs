/*
 * Exports (issue 9, J41): GET Exports/{id}?authKey=… through ExportsController resolved from the
 * program's own container (the path sits behind the licence gate, and no key is made). The rules
 * and indicators are stored through the IDS rules and indicators services, and the export
 * profiles through the settings service, as the program stores them; each download's body is then
 * read against that data. The program runs unlicensed, which is no Standard tier, so no item cap
 * applies here.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using BrameRix.Controllers;
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Dtos.SettingsDto;
using BrameRix.Dtos.SettingsDto.ExportsDtos;
using BrameRix.Models;
using BrameRix.Services.IDSRuleService;
using BrameRix.Services.Interfaces;
using BrameRix.Services.SettingsService;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace BrameRix.Tests;

/// <summary>
/// Downloads and data helpers shared by the export tests.
/// </summary>
internal static class Exporting
{
    /// <summary>
    /// Two enabled rules, one per line; sid 3000001 has $EXTERNAL_NET as its source and sid 3000002
    /// as its destination. Together they check the rules export's rewrite to any in both positions.
    /// </summary>
    public const string RulesFile = """
        alert tcp $EXTERNAL_NET any -> $HOME_NET 22 (msg:"SSH brute force"; flow:to_server; classtype:attempted-recon; sid:3000001; rev:1;)
        alert http $HOME_NET any -> $EXTERNAL_NET 80 (msg:"Web beacon"; content:"beacon"; sid:3000002; rev:1;)
        """;

    /// <summary>
    /// The fixture imports this rule with status Disabled. The rules export must leave it out,
    /// which is why that export's header counts 2 rules and not 3.
    /// </summary>
    public const string DisabledRulesFile = """
        alert udp any any -> any 53 (msg:"DNS noise"; sid:3000003; rev:1;)
        """;

    /// <summary>
    /// Lowercase hex of the SHA-256 hash over the UTF-8 bytes of "export", 64 characters long. It
    /// is stored as an indicator, so each format's handling of file hashes is exercised.
    /// </summary>
    public static readonly string Sha256Value = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("export")));
    /// <summary>
    /// The MD5 hash of the same input gives 32 hex characters. The STIX test expects the two hashes
    /// under different hash names ('MD5' and 'SHA-256').
    /// </summary>
    public static readonly string Md5Value = Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes("export")));

    /// <summary>
    /// Imports rule text the way an upload does: the content becomes a single form file, and
    /// statusForNewRule decides whether the new rules start Enabled or Disabled. The other
    /// arguments are the same on every call.
    /// </summary>
    public static async Task ImportRulesAsync(TestHost host, string content, string statusForNewRule)
    {
        // Each import runs in a scope of its own, so the service and its scoped dependencies are
        // disposed when the call returns.
        await using var scope = host.Scope();
        var bytes = Encoding.UTF8.GetBytes(content);
        var result = await scope.ServiceProvider.GetRequiredService<IIDSRuleService>().ImportRulesFromFileAsync(
            [new FormFile(new MemoryStream(bytes), 0, bytes.Length, "Files", "export.rules")],
            statusForNewRule, "Enabled", "Expired", false, "export feed", DeploymentMode.Default, null!, "tester");
        // On failure the service's error summary becomes the assertion message, so a rejected
        // import shows why it failed.
        Assert.True(result.Success, result.ErrorSummary);
    }

    /// <summary>
    /// Stores an export profile through the settings service and returns the id it was given. The
    /// auth key is derived from the name, so callers can later rebuild it with KeyOf instead of
    /// keeping it.
    /// </summary>
    public static async Task<long> AddExportAsync(TestHost host, string name, ExportType type, ExportOutputFormat format,
        ExportSettings settings, bool isEnabled = true)
    {
        await using var scope = host.Scope();
        var result = await scope.ServiceProvider.GetRequiredService<ISettingsService>().AddExportAsync(new ExportInputDto
        {
            Name = name,
            IsEnabled = isEnabled,
            AuthKey = KeyOf(name),
            Type = type,
            OutputFormat = format,
            Settings = settings
        });
        Assert.True(result.Success, result.ErrorSummary);
        // On success, Data is taken to be set, and its Id is the id the download path uses.
        return result.Data!.Id;
    }

    /// <summary>
    /// Only spaces are replaced, so "iocs text" gives "key-iocs-text-0001".
    /// </summary>
    public static string KeyOf(string exportName) => "key-" + exportName.Replace(' ', '-') + "-0001";

    /// <summary>
    /// Rule exports keep the global filter (the enabled rules) and rewrite $EXTERNAL_NET to any.
    /// </summary>
    public static ExportSettings RulesSettings() => new()
    {
        UseCustomFiltrationSettings = false,
        UseCustomIdsRulesTransformationSettings = true,
        CustomIdsRulesTransformationSettings = new UpdateIdsRulesTransformationSettingsInputDto { TransformExternalNetToAny = true }
    };

    /// <summary>
    /// Indicator exports keep the global filter. sidRangeStart is set only for the export that
    /// turns indicators into Suricata rules; the fixture passes 600000000 there.
    /// </summary>
    public static ExportSettings IocSettings(long? sidRangeStart = null) => new()
    {
        UseCustomFiltrationSettings = false,
        SidRangeStart = sidRangeStart
    };

    /// <summary>
    /// One download as a client makes it: the controller's status, content type and body text.
    /// </summary>
    public static async Task<(int Status, string? ContentType, string Body)> DownloadAsync(TestHost host, long id, string authKey, bool disableCache = false)
    {
        // The scope lives until the body has been read, so the services behind the controller stay
        // usable while the file stream is consumed.
        await using var scope = host.Scope();
        // Builds the controller with its constructor arguments taken from the scope's provider,
        // without it having to be registered as a service.
        var controller = ActivatorUtilities.CreateInstance<ExportsController>(scope.ServiceProvider);
        // An HTTP context whose RequestServices is this scope, so any code in the controller that
        // reads services from the request gets the same scoped instances.
        controller.ControllerContext = new ControllerContext { HttpContext = new DefaultHttpContext { RequestServices = scope.ServiceProvider } };
        var result = await controller.GetExportAsync(id, authKey, disableCache);
        switch (result)
        {
            // A file result carries no status code of its own, so it is reported as 200. The
            // stream is disposed once it has been read to the end.
            case FileStreamResult file:
                await using (file.FileStream)
                    return (200, file.ContentType, await new StreamReader(file.FileStream).ReadToEndAsync());
            case ContentResult content:
                // A ContentResult without a status code is taken as 200.
                return (content.StatusCode ?? 200, content.ContentType, content.Content!);
            case ObjectResult error:
                // Error results must carry a status code and a string value; IsType fails on
                // anything else. The content type is reported as null, which the error-case tests
                // expect.
                return (error.StatusCode!.Value, null, Assert.IsType<string>(error.Value));
            default:
                // Any other result type fails the test, with that type's name as the message.
                throw new InvalidOperationException(result.GetType().Name);
        }
    }

    /// <summary>
    /// The "#" header line and the item lines of a text payload.
    /// </summary>
    public static (string Header, string[] Lines) Split(string body)
    {
        // Lines are split on Environment.NewLine, so the body must use it as its separator. A
        // trailing newline would leave an empty last element, and the exact comparisons in the
        // tests would catch it.
        var lines = body.Split(Environment.NewLine);
        // A body without a separator gives its whole text as the header and an empty array of
        // lines.
        return (lines[0], lines[1..]);
    }

    /// <summary>
    /// Expected form of names and URLs in the Suricata dataset and datarep formats, which list them
    /// in Base64.
    /// </summary>
    public static string Base64(string value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
}

/// <summary>
/// xUnit makes one instance for the whole ExportsTests class. InitializeAsync runs before its first
/// test, and DisposeAsync after its last.
/// </summary>
public sealed class ExportsFixture : IAsyncLifetime
{
    public TestHost Host { get; } = new();
    /// <summary>
    /// Maps each export's name to its stored id. The name also yields that export's key through
    /// KeyOf.
    /// </summary>
    public Dictionary<string, long> Exports { get; } = [];

    /// <summary>
    /// Enabled indicators of every type the formats treat apart, plus a disabled one no export
    /// shows.
    /// </summary>
    public static readonly string[] EnabledIndicators =
        ["198.51.100.7", "198.51.100.8:8443", "bad.example", "http://bad.example/x", Exporting.Sha256Value, Exporting.Md5Value];

    /// <summary>
    /// Starts the host first, then imports the rules, then stores the indicators, and only then
    /// adds the exports that read them.
    /// </summary>
    public async Task InitializeAsync()
    {
        await Host.StartAsync();
        await Exporting.ImportRulesAsync(Host, Exporting.RulesFile, "Enabled");
        await Exporting.ImportRulesAsync(Host, Exporting.DisabledRulesFile, "Disabled");

        // The scope holding the indicator service is disposed before the exports are added, which
        // use scopes of their own.
        await using (var scope = Host.Scope())
        {
            var indicators = scope.ServiceProvider.GetRequiredService<IIndicatorService>();
            // Each value becomes an Indicator with an empty attribute list. The 5 passed here
            // shows up as the ",5" score in datareps and as priority 5 in the indicator rules.
            var enabled = await indicators.CreateIndicatorsAsync(
                EnabledIndicators.Select(v => new KeyValuePair<Indicator, ICollection<IndicatorAttribute>>(new Indicator { Value = v }, [])).ToList(),
                IndicatorStatus.Enabled, 5, 30, "export source");
            Assert.True(enabled.Success, enabled.ErrorSummary);
            var disabled = await indicators.CreateIndicatorsAsync(
                [new(new Indicator { Value = "203.0.113.9" }, [])], IndicatorStatus.Disabled, 5, 30, "export source");
            Assert.True(disabled.Success, disabled.ErrorSummary);
        }

        Exports["rules"] = await Exporting.AddExportAsync(Host, "rules", ExportType.IdsRules, ExportOutputFormat.Text, Exporting.RulesSettings());
        Exports["iocs text"] = await Exporting.AddExportAsync(Host, "iocs text", ExportType.IOCs, ExportOutputFormat.Text, Exporting.IocSettings());
        Exports["iocs stix"] = await Exporting.AddExportAsync(Host, "iocs stix", ExportType.IOCs, ExportOutputFormat.Stix21, Exporting.IocSettings());
        Exports["iocs datasets"] = await Exporting.AddExportAsync(Host, "iocs datasets", ExportType.IOCs, ExportOutputFormat.SuricataDataSets, Exporting.IocSettings());
        Exports["iocs datareps"] = await Exporting.AddExportAsync(Host, "iocs datareps", ExportType.IOCs, ExportOutputFormat.SuricataDataReps, Exporting.IocSettings());
        // With a range start of 600000000, the seven generated rules take sids 600000000 to
        // 600000006.
        Exports["iocs rules"] = await Exporting.AddExportAsync(Host, "iocs rules", ExportType.IOCs, ExportOutputFormat.IOCsAsSuricataRules, Exporting.IocSettings(600000000));
        // Stored with isEnabled false, so downloading it answers 400 instead of a file.
        Exports["disabled"] = await Exporting.AddExportAsync(Host, "disabled", ExportType.IOCs, ExportOutputFormat.Text, Exporting.IocSettings(), isEnabled: false);
    }

    public Task DisposeAsync()
    {
        // Disposing the host is synchronous, so an already completed task is returned.
        Host.Dispose();
        return Task.CompletedTask;
    }
}

/// <summary>
/// Every test in this class shares the fixture's host and data, so none of them may change rules or
/// indicators; the cache test uses a host of its own for that reason.
/// </summary>
public class ExportsTests(ExportsFixture fixture) : IClassFixture<ExportsFixture>
{
    /// <summary>
    /// A null key falls back to the export's own key. Any other value, even " ", is passed on
    /// unchanged.
    /// </summary>
    private Task<(int Status, string? ContentType, string Body)> DownloadAsync(string export, string? authKey = null) =>
        Exporting.DownloadAsync(fixture.Host, fixture.Exports[export], authKey ?? Exporting.KeyOf(export));

    /// <summary>
    /// Anchored pattern for the header line: a UTC time with milliseconds, the item count in group
    /// 1, and the word rules or indicators in group 2.
    /// </summary>
    private static readonly Regex Header = new(@"^# This export is generated by BrameRix on \d{4}-\d\d-\d\dT\d\d:\d\d:\d\d\.\d{3}Z and contains (\d+) (rules|indicators)\.$");

    private static void AssertHeader(string header, int count, string items)
    {
        var match = Header.Match(header);
        Assert.True(match.Success, header);
        // Count and item kind are compared as one tuple, so a failure shows both.
        Assert.Equal((count.ToString(), items), (match.Groups[1].Value, match.Groups[2].Value));
    }

    [Fact]
    public async Task RulesFileHoldsTheEnabledRulesTransformed()
    {
        var (status, contentType, body) = await DownloadAsync("rules");

        Assert.Equal((200, "text/plain"), (status, contentType));
        var (header, lines) = Exporting.Split(body);
        // Two rules, not three, because the disabled rule is filtered out.
        AssertHeader(header, 2, "rules");
        // The disabled rule is left out; $EXTERNAL_NET became any, as the export's settings say.
        Assert.Equal(
        [
            "alert tcp any any -> $HOME_NET 22 (msg:\"SSH brute force\"; flow:to_server; classtype:attempted-recon; sid:3000001; rev:1;)",
            "alert http $HOME_NET any -> any 80 (msg:\"Web beacon\"; content:\"beacon\"; sid:3000002; rev:1;)"
        ], lines);
    }

    [Fact]
    public async Task IocTextListHoldsTheEnabledValues()
    {
        var (status, contentType, body) = await DownloadAsync("iocs text");

        Assert.Equal((200, "text/plain"), (status, contentType));
        var (header, lines) = Exporting.Split(body);
        AssertHeader(header, 6, "indicators");
        // The export's order is not fixed, so both sides are sorted before they are compared.
        Assert.Equal(ExportsFixture.EnabledIndicators.Order(), lines.Order());
    }

    [Fact]
    public async Task StixBundleHasOneIndicatorPerIoc()
    {
        var (status, contentType, body) = await DownloadAsync("iocs stix");

        // The STIX bundle is the one format served as JSON; all the others are plain text.
        Assert.Equal((200, "application/json"), (status, contentType));
        using var json = JsonDocument.Parse(body);
        var bundle = json.RootElement;
        Assert.Equal("bundle", bundle.GetProperty("type").GetString());
        Assert.StartsWith("bundle--", bundle.GetProperty("id").GetString());
        var objects = bundle.GetProperty("objects").EnumerateArray().ToList();
        Assert.All(objects, o => Assert.Equal(("indicator", "2.1", "stix"),
            (o.GetProperty("type").GetString(), o.GetProperty("spec_version").GetString(), o.GetProperty("pattern_type").GetString())));
        // The number of distinct ids must equal the number of objects, so no two indicators share
        // an id.
        Assert.Equal(objects.Count, objects.Select(o => o.GetProperty("id").GetString()).Distinct().Count());
        // An IP with a port becomes a network-traffic pattern that matches both the destination
        // address and the destination port.
        Assert.Equal(new[]
        {
            "[ipv4-addr:value = '198.51.100.7']",
            "[network-traffic:dst_ref.type = 'ipv4-addr' AND network-traffic:dst_ref.value = '198.51.100.8' AND network-traffic:dst_port = 8443]",
            "[domain-name:value = 'bad.example']",
            "[url:value = 'http://bad.example/x']",
            $"[file:hashes.'SHA-256' = '{Exporting.Sha256Value}']",
            $"[file:hashes.'MD5' = '{Exporting.Md5Value}']"
        }.Order(), objects.Select(o => o.GetProperty("pattern").GetString()).Order());
    }

    [Fact]
    public async Task SuricataDatasetsListIpsAndHashesPlainAndNamesInBase64()
    {
        var (status, contentType, body) = await DownloadAsync("iocs datasets");

        Assert.Equal((200, "text/plain"), (status, contentType));
        var (header, lines) = Exporting.Split(body);
        AssertHeader(header, 6, "indicators");
        // An IP with a port is listed by its IP.
        Assert.Equal(new[]
        {
            "198.51.100.7", "198.51.100.8", Exporting.Base64("bad.example"), Exporting.Base64("http://bad.example/x"),
            Exporting.Sha256Value, Exporting.Md5Value
        }.Order(), lines.Order());
    }

    [Fact]
    public async Task SuricataDatarepsAddTheScore()
    {
        var (status, contentType, body) = await DownloadAsync("iocs datareps");

        Assert.Equal((200, "text/plain"), (status, contentType));
        var (header, lines) = Exporting.Split(body);
        AssertHeader(header, 6, "indicators");
        // Each line is the dataset value followed by a comma and the score of 5 given at creation.
        Assert.Equal(new[]
        {
            "198.51.100.7,5", "198.51.100.8,5", Exporting.Base64("bad.example") + ",5", Exporting.Base64("http://bad.example/x") + ",5",
            Exporting.Sha256Value + ",5", Exporting.Md5Value + ",5"
        }.Order(), lines.Order());
    }

    [Fact]
    public async Task IocsAsSuricataRulesNumberTheirSidsFromTheRangeStart()
    {
        var (status, contentType, body) = await DownloadAsync("iocs rules");

        Assert.Equal((200, "text/plain"), (status, contentType));
        var (header, lines) = Exporting.Split(body);
        AssertHeader(header, 6, "indicators");
        // Two rules per IP and per IP with port, three per name; URLs and hashes give none.
        Assert.Equal(Enumerable.Range(0, 7).Select(i => $"sid:{600000000 + i};"), lines.Select(l => Regex.Match(l, @"sid:\d+;").Value));
        // The sids are masked and the lines sorted, so the rule bodies can be compared without
        // depending on order.
        var withoutSids = lines.Select(l => Regex.Replace(l, @"sid:\d+;", "sid:_;")).Order().ToList();
        Assert.Equal(new[]
        {
            "alert ip $HOME_NET any -> 198.51.100.7 any (msg:\"ThreatIntel: Outbound Connection to Malicious IP: 198.51.100.7\"; flow:to_server, established; priority:5; classtype: trojan-activity; target: src_ip; sid:_; rev:1;)",
            "alert ip 198.51.100.7 any -> $HOME_NET any (msg:\"ThreatIntel: Inbound Connection from Malicious IP: 198.51.100.7\"; flow:to_server, established; priority:5; classtype: trojan-activity; target: dest_ip; sid:_; rev:1;)",
            "alert ip $HOME_NET any -> 198.51.100.8 8443 (msg:\"ThreatIntel: Outbound Connection to Malicious IP: 198.51.100.8:8443\"; flow:to_server, established; priority:5; classtype: trojan-activity; target: src_ip; sid:_; rev:1;)",
            "alert ip 198.51.100.8 any -> $HOME_NET any (msg:\"ThreatIntel: Inbound Connection from Malicious IP: 198.51.100.8:8443\"; flow:to_server, established; priority:5; classtype: trojan-activity; target: dest_ip; sid:_; rev:1;)",
            "alert dns $HOME_NET any -> any any (msg:\"ThreatIntel: Outbound DNS Query to Malicious FQDN: bad.example\"; dns.query; dotprefix; content:\".bad.example\"; nocase; endswith; priority: 5; classtype: trojan-activity; target: src_ip;sid:_; rev:1;)",
            "alert http $HOME_NET any -> $EXTERNAL_NET any (msg:\"ThreatIntel: Outbound HTTP Request to Malicious FQDN: bad.example\"; flow: established,to_server; http.host; dotprefix; content:\".bad.example\"; endswith; priority: 5; classtype: trojan-activity; target: src_ip;sid:_; rev:1;)",
            "alert tls $HOME_NET any -> $EXTERNAL_NET any (msg:\"ThreatIntel: Outbound TLS Connection to Malicious FQDN: bad.example\"; flow: established,to_server; tls.sni; dotprefix; content:\".bad.example\"; endswith; priority: 5; classtype: trojan-activity; target: src_ip;sid:_; rev:1;)"
        }.Order(), withoutSids);
    }

    [Fact]
    public async Task WrongKeyDisabledExportAndUnknownIdAnswerInPlainText()
    {
        Assert.Equal((401, null, "# Invalid auth key: wrong-key-000000"), await DownloadAsync("iocs text", "wrong-key-000000"));
        // A key of only whitespace counts as a missing key, not as a wrong one.
        Assert.Equal((401, null, "# authKey is missing."), await DownloadAsync("iocs text", " "));
        var disabled = fixture.Exports["disabled"];
        Assert.Equal((400, null, $"# Export with id: {disabled} is disabled."), await DownloadAsync("disabled"));
        // An unknown id answers 404 whatever key comes with it.
        var unknown = fixture.Exports.Values.Max() + 100;
        // Max plus 100 lies beyond every id the fixture created. The key sent is a valid key for
        // another export, which still gives 404.
        Assert.Equal((404, null, $"# Could not find export with id: {unknown}"),
            await Exporting.DownloadAsync(fixture.Host, unknown, Exporting.KeyOf("rules")));
    }
}

/// <summary>
/// The cache rule on a host of its own, as it changes the rules the other tests read. A rebuild
/// writes a new header time, so equal bodies mean the file came from the cache.
/// </summary>
public class ExportsCacheTests
{
    [Fact]
    public async Task CachedFileServedWhileFreshRebuiltOnDisableCacheAndOnAChangedRule()
    {
        // Its own host keeps the rule edit below from changing what ExportsTests reads.
        using var host = await new TestHost().StartAsync();
        await Exporting.ImportRulesAsync(host, Exporting.RulesFile, "Enabled");
        var id = await Exporting.AddExportAsync(host, "cached rules", ExportType.IdsRules, ExportOutputFormat.Text, Exporting.RulesSettings());
        var key = Exporting.KeyOf("cached rules");

        var first = await Exporting.DownloadAsync(host, id, key);
        Assert.Equal(200, first.Status);
        // The wait ensures that a rebuild would stamp a different millisecond in the header, so an
        // identical second body shows the file came from the cache.
        await Task.Delay(20);
        Assert.Equal(first, await Exporting.DownloadAsync(host, id, key));

        // disableCache forces a rebuild: the header time changes while the rule lines stay the
        // same.
        var rebuilt = await Exporting.DownloadAsync(host, id, key, disableCache: true);
        Assert.NotEqual(Exporting.Split(first.Body).Header, Exporting.Split(rebuilt.Body).Header);
        Assert.Equal(Exporting.Split(first.Body).Lines, Exporting.Split(rebuilt.Body).Lines);
        // The rebuilt file replaced the cached one.
        Assert.Equal(rebuilt, await Exporting.DownloadAsync(host, id, key));

        await using (var scope = host.Scope())
        {
            // Read without tracking, only to get the rule's Id for the update call.
            var rule = await scope.ServiceProvider.GetRequiredService<BrameRix.Data.BrameRixContext>().IDSRules.AsNoTracking()
                .SingleAsync(r => r.SignatureId == 3000002);
            // Changes only the destination port, from 80 to 8080; sid and rev stay the same.
            var edit = await scope.ServiceProvider.GetRequiredService<IIDSRuleService>().UpdateIDSRuleAsync(rule.Id, new UpdateIDSRuleInputDto
            {
                SignatureSourceCode = "alert http $HOME_NET any -> $EXTERNAL_NET 8080 (msg:\"Web beacon\"; content:\"beacon\"; sid:3000002; rev:1;)",
                Status = SignatureStatus.Enabled,
                RuleAttributes = [],
                DeploymentMode = DeploymentMode.Default
            }, "tester");
            Assert.True(edit.Success, edit.ErrorSummary);
        }

        // Downloaded without disableCache, so the new port showing up means the rule change alone
        // made the cached file stale. $EXTERNAL_NET is still rewritten to any.
        var afterEdit = await Exporting.DownloadAsync(host, id, key);
        Assert.Contains("alert http $HOME_NET any -> any 8080 (msg:\"Web beacon\"; content:\"beacon\"; sid:3000002; rev:1;)", Exporting.Split(afterEdit.Body).Lines);
        // No line may still carry the old port 80, so the stale cached file was not served.
        Assert.DoesNotContain(Exporting.Split(afterEdit.Body).Lines, l => l.Contains(" 80 ("));
    }
}
