/*
 * AWS connector jobs on the program's own container: credentials verified against a local STS
 * (moto's server, which the class starts and stops; AWS_ENDPOINT_URL_STS points the SDK at it),
 * exports whose rule groups land in the in-memory Network Firewall stand-in
 * (AmazonNetworkFirewallClient.StoredRuleGroups, keyed by access key and region), and the
 * scheduled run of all exports. No licence key is made, so the Enterprise and region checks stay
 * in force: the tests see them refuse, then begin behind them (the export row stored as the add
 * stores it, then the per-region export steps the run makes). Then the rules the rule groups are
 * built by: variables, rule order, capacity.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Amazon;
using Amazon.NetworkFirewall;
using BrameRix.Data;
using BrameRix.Dtos.SettingsDto;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services;
using BrameRix.Services.IDSRuleService;
using BrameRix.Services.Interfaces;
using BrameRix.Services.ScheduledTasks;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace BrameRix.Tests;

/// <summary>
/// moto's server on a free loopback port, for as long as the test class runs (and at most ten
/// minutes, through timeout(1), should the test process die first). One IAM user's access key is
/// made while the server still takes unsigned calls; then it checks every signature, so only that
/// key passes GetCallerIdentity.
/// </summary>
public sealed class LocalSts : IDisposable
{
    private readonly Process _server;
    public string Url { get; }
    public string AccessKeyId { get; }
    public string SecretAccessKey { get; }

    public LocalSts()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}";
        _server = Process.Start(new ProcessStartInfo("timeout", $"600 python3 -m moto.server -H 127.0.0.1 -p {port}")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        _server.OutputDataReceived += (_, _) => { };
        _server.ErrorDataReceived += (_, _) => { };
        _server.BeginOutputReadLine();
        _server.BeginErrorReadLine();

        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            try
            {
                if (http.GetAsync($"{Url}/moto-api/data.json").Result.IsSuccessStatusCode) break;
            }
            catch (Exception) when (DateTime.UtcNow < deadline && !_server.HasExited)
            {
            }
            if (DateTime.UtcNow >= deadline || _server.HasExited)
                throw new InvalidOperationException("moto's server did not start.");
            Thread.Sleep(200);
        }

        string Iam(string query)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, Url + "/")
            {
                Content = new StringContent(query + "&Version=2010-05-08", Encoding.UTF8, "application/x-www-form-urlencoded")
            };
            // Unsigned: only the credential scope's service name routes the call to IAM.
            request.Headers.TryAddWithoutValidation("Authorization",
                "AWS4-HMAC-SHA256 Credential=AKIAIOSFODNN7EXAMPLE/20260101/us-east-1/iam/aws4_request, SignedHeaders=host, Signature=0");
            var response = http.Send(request);
            var body = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.IsSuccessStatusCode, body);
            return body;
        }

        Iam("Action=CreateUser&UserName=bramerix");
        var key = Iam("Action=CreateAccessKey&UserName=bramerix");
        AccessKeyId = Regex.Match(key, "<AccessKeyId>([^<]+)</AccessKeyId>").Groups[1].Value;
        SecretAccessKey = WebUtility.HtmlDecode(Regex.Match(key, "<SecretAccessKey>([^<]+)</SecretAccessKey>").Groups[1].Value);
        var auth = http.PostAsync($"{Url}/moto-api/reset-auth", new StringContent("0", Encoding.UTF8, "text/plain")).Result;
        Assert.True(auth.IsSuccessStatusCode);

        Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_STS", Url);
        Environment.SetEnvironmentVariable("AWS_EC2_METADATA_DISABLED", "true");
    }

    public void Dispose()
    {
        try
        {
            _server.Kill(entireProcessTree: true);
            _server.WaitForExit(5000);
        }
        catch (InvalidOperationException)
        {
        }
        _server.Dispose();
    }
}

public class AwsTests(LocalSts sts) : IClassFixture<LocalSts>
{
    private const string Region = "eu-west-1";

    private const string RulesFile =
        "alert http $HOME_NET any -> $EXTERNAL_NET any (msg:\"AWS test content\"; flow:established,to_server; content:\"evil-payload\"; sid:1000001; rev:1;)\n" +
        "drop tcp $HOME_NET any -> $EXTERNAL_NET $HTTP_PORTS (msg:\"AWS test web ports\"; flow:established,to_server; content:\"bad\"; sid:1000002; rev:1;)\n" +
        "alert tcp $SMTP_SERVERS any -> any 25 (msg:\"AWS test smtp\"; flow:established,to_server; content:\"MAIL\"; sid:1000003; rev:1;)\n";

    /// <summary>
    /// A fresh database with the rules file imported and the indicators stored through the
    /// program's own services, all enabled.
    /// </summary>
    private static async Task<TestHost> StartWithContentAsync(params string[] indicators)
    {
        var host = new TestHost();
        await host.StartAsync();
        await ImportRulesAsync(host, RulesFile);
        await AddIndicatorsAsync(host, indicators);
        return host;
    }

    private static async Task ImportRulesAsync(TestHost host, string content)
    {
        await using var scope = host.Scope();
        var bytes = Encoding.UTF8.GetBytes(content);
        var imported = await scope.ServiceProvider.GetRequiredService<IIDSRuleService>().ImportRulesFromFileAsync(
            [new FormFile(new MemoryStream(bytes), 0, bytes.Length, "Files", "aws.rules")],
            "Enabled", "Enabled", "Expired", false, "aws test", DeploymentMode.Default, null!, "tester");
        Assert.True(imported.Success, imported.ErrorSummary);
    }

    private static async Task AddIndicatorsAsync(TestHost host, params string[] values)
    {
        if (values.Length == 0) return;
        await using var scope = host.Scope();
        var created = await scope.ServiceProvider.GetRequiredService<IIndicatorService>().CreateIndicatorsAsync(
            values.Select(v => new KeyValuePair<Indicator, ICollection<IndicatorAttribute>>(new Indicator { Value = v }, [])).ToList(),
            IndicatorStatus.Enabled, 50, 30, "aws test");
        Assert.True(created.Success, created.ErrorSummary);
    }

    private static async Task<long> IndicatorIdAsync(TestHost host, string value)
    {
        await using var scope = host.Scope();
        return await scope.ServiceProvider.GetRequiredService<BrameRixContext>().Indicators.Where(i => i.Value == value).Select(i => i.Id).SingleAsync();
    }

    private static AwsConnectorSettings Settings(int capacity = 100, AwsConnectorStatefulRuleOrder order = AwsConnectorStatefulRuleOrder.Default,
        ICollection<AwsConnectorIdsRuleVariable>? variables = null, bool rules = true, bool indicators = true, params string[] regions) => new()
    {
        EnabledRegions = regions.Length == 0 ? [Region] : regions,
        Capacity = capacity,
        StatefulRuleOrder = order,
        ExportIDSRules = rules,
        ExportMaliciousDomains = indicators,
        ExportMaliciousIPs = indicators,
        RulesVariables = variables,
    };

    /// <summary>A credential row as AddAwsCredentialAsync stores it once STS has accepted the key.</summary>
    private static async Task<long> StoreCredentialAsync(TestHost host, string accessKeyId, string name = "stored")
    {
        await using var scope = host.Scope();
        var context = scope.ServiceProvider.GetRequiredService<BrameRixContext>();
        var credential = new ConnectorCredential
        {
            Name = name, UserName = accessKeyId, Password = "stand-in-secret", Type = ConnectorType.AWS,
            CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow,
        };
        context.ConnectorCredentials.Add(credential);
        await context.SaveChangesAsync();
        return credential.Id;
    }

    /// <summary>An export row as AddAwsExportAsync stores it once its checks have passed.</summary>
    private static async Task<long> StoreExportAsync(TestHost host, long credentialId, AwsConnectorSettings settings, string name = "export")
    {
        await using var scope = host.Scope();
        var context = scope.ServiceProvider.GetRequiredService<BrameRixContext>();
        var export = new Connector
        {
            Type = ConnectorType.AWS, Name = name, Settings = settings.ToString(),
            ConnectorCredential = await context.ConnectorCredentials.SingleAsync(c => c.Id == credentialId),
            CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow,
        };
        context.Connectors.Add(export);
        await context.SaveChangesAsync();
        return export.Id;
    }

    private static async Task UpdateExportSettingsAsync(TestHost host, long exportId, AwsConnectorSettings settings)
    {
        await using var scope = host.Scope();
        var context = scope.ServiceProvider.GetRequiredService<BrameRixContext>();
        var export = await context.Connectors.SingleAsync(c => c.Id == exportId);
        export.Settings = settings.ToString();
        export.UpdatedAt = DateTime.UtcNow;
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// What RunSingleExport does behind its licence check: for each enabled region, the IDS rules,
    /// then the malicious domains, then the malicious addresses, each when its setting is on.
    /// </summary>
    private static async Task<List<ServiceResponse<bool>>> RunExportStepsAsync(TestHost host, long exportId, bool hardFail = true)
    {
        await using var scope = host.Scope();
        var service = (AWSConnectorService)scope.ServiceProvider.GetRequiredService<IAWSConnectorService>();
        var export = await scope.ServiceProvider.GetRequiredService<BrameRixContext>().Connectors
            .Include(c => c.ConnectorCredential).SingleAsync(c => c.Id == exportId);
        var settings = System.Text.Json.JsonSerializer.Deserialize<AwsConnectorSettings>(export.Settings)!;
        var results = new List<ServiceResponse<bool>>();
        foreach (var regionName in settings.EnabledRegions)
        {
            var region = RegionEndpoint.GetBySystemName(regionName);
            if (settings.ExportIDSRules)
                results.Add(await service.ExportIDSRulesToAwsNetworkFirewallAsStatefulRuleGroup(export, region, settings));
            if (settings.ExportMaliciousDomains)
                results.Add(await service.ExportMaliciousFQDNsToAwsNetworkFirewallAsStatefulRuleGroup(export, region, settings, hardFail));
            if (settings.ExportMaliciousIPs)
                results.Add(await service.ExportMaliciousIPsToAwsNetworkFirewallAsStatefulRuleGroup(export, region, settings, hardFail));
        }
        return results;
    }

    private static Dictionary<string, AmazonNetworkFirewallClient.StoredRuleGroup> Groups(string accessKeyId, string region = Region) =>
        AmazonNetworkFirewallClient.StoredRuleGroups.Where(g => g.AccessKey == accessKeyId && g.Region == region).ToDictionary(g => g.Name);

    private static string NewAccessKey() => "AKIA" + Guid.NewGuid().ToString("N")[..16].ToUpperInvariant();

    private static async Task<T> WithServiceAsync<T>(TestHost host, Func<IAWSConnectorService, Task<T>> call)
    {
        await using var scope = host.Scope();
        return await call(scope.ServiceProvider.GetRequiredService<IAWSConnectorService>());
    }

    [Fact]
    public async Task J42_Credentials_AreVerifiedAgainstSts_ListedUpdatedAndDeleted_RegionsListed()
    {
        using var host = new TestHost();
        await host.StartAsync();

        var regions = await WithServiceAsync(host, s => s.GetAWSRegionsAsync());
        Assert.True(regions.Success);
        var ireland = regions.Data.Single(r => r.SystemName == Region);
        Assert.Equal($"{ireland.DisplayName} - {Region}", ireland.FullName);
        Assert.Equal(regions.Data.Select(r => r.DisplayName).Order(), regions.Data.Select(r => r.DisplayName));

        var added = await WithServiceAsync(host, s => s.AddAwsCredentialAsync(new AddAWSCredentialInputDto
            { Name = " prod ", AwsAccessKeyId = sts.AccessKeyId, AwsSecretKey = sts.SecretAccessKey }));
        Assert.True(added.Success, added.ErrorSummary);

        var sameName = await WithServiceAsync(host, s => s.AddAwsCredentialAsync(new AddAWSCredentialInputDto
            { Name = "prod", AwsAccessKeyId = NewAccessKey(), AwsSecretKey = "x" }));
        Assert.Equal(ResponseStatus.BadRequest, sameName.StatusCode);

        // STS refuses a key it does not know; the refusal is reported and nothing is stored.
        var unknownKey = NewAccessKey();
        var refused = await WithServiceAsync(host, s => s.AddAwsCredentialAsync(new AddAWSCredentialInputDto
            { Name = "other", AwsAccessKeyId = unknownKey, AwsSecretKey = "secret" }));
        Assert.Equal(ResponseStatus.BackendError, refused.StatusCode);
        Assert.Contains($"awsAccessKeyId: {unknownKey} are invalid", refused.ErrorSummary);
        Assert.Contains("security token included in the request is invalid", refused.ErrorSummary);

        var listed = Assert.Single((await WithServiceAsync(host, s => s.GetAWSCredentialsAsync())).Data);
        Assert.Equal(("prod", sts.AccessKeyId), (listed.Name, listed.AwsAccessKeyId));

        // A new name with the key kept and no secret needs no verification; a wrong secret is refused.
        var renamed = await WithServiceAsync(host, s => s.UpdateAwsCredentialAsync(listed.Id, new UpdateAWSCredentialInputDto
            { Name = "production", AwsAccessKeyId = sts.AccessKeyId }));
        Assert.True(renamed.Success, renamed.ErrorSummary);
        var wrongSecret = await WithServiceAsync(host, s => s.UpdateAwsCredentialAsync(listed.Id, new UpdateAWSCredentialInputDto
            { Name = "production", AwsAccessKeyId = sts.AccessKeyId, AwsSecretKey = "not-the-secret" }));
        Assert.Equal(ResponseStatus.BackendError, wrongSecret.StatusCode);
        Assert.Contains("signature", wrongSecret.ErrorSummary);
        await using (var scope = host.Scope())
        {
            var row = await scope.ServiceProvider.GetRequiredService<BrameRixContext>().ConnectorCredentials.SingleAsync();
            Assert.Equal(("production", sts.SecretAccessKey), (row.Name, row.Password));
        }

        // A credential an export uses is kept until the export is gone.
        var exportId = await StoreExportAsync(host, listed.Id, Settings());
        var inUse = await WithServiceAsync(host, s => s.DeleteAwsCredentialAsync(listed.Id));
        Assert.Equal(ResponseStatus.Conflict, inUse.StatusCode);
        Assert.Contains("export", inUse.ErrorSummary);
        Assert.True((await WithServiceAsync(host, s => s.DeleteAwsExportAsync(exportId))).Success);
        Assert.True((await WithServiceAsync(host, s => s.DeleteAwsCredentialAsync(listed.Id))).Success);
        Assert.Empty((await WithServiceAsync(host, s => s.GetAWSCredentialsAsync())).Data);
        Assert.Equal(ResponseStatus.NotFound, (await WithServiceAsync(host, s => s.DeleteAwsCredentialAsync(listed.Id))).StatusCode);
    }

    [Fact]
    public async Task J43_Exports_RunCreatesThenUpdatesTheRuleGroups_DeleteLeavesThem()
    {
        using var host = await StartWithContentAsync("198.51.100.7", "203.0.113.5:8443", "malware.example", "phish.example");
        var credential = await WithServiceAsync(host, s => s.AddAwsCredentialAsync(new AddAWSCredentialInputDto
            { Name = "prod", AwsAccessKeyId = sts.AccessKeyId, AwsSecretKey = sts.SecretAccessKey }));
        Assert.True(credential.Success, credential.ErrorSummary);
        var credentialId = (await WithServiceAsync(host, s => s.GetAWSCredentialsAsync())).Data.Single().Id;

        // The licence check refuses the add, the update and the run; nothing is stored or sent.
        var input = new AddAWSExportInputDto
        {
            Name = "prod export", UsedAwsCredentialsId = (int)credentialId, SelectedAwsRegions = [Region, "us-east-1"], Capacity = 100,
            StatefulRuleOrder = AwsConnectorStatefulRuleOrder.Default, ExportIDSRules = true, ExportMaliciousDomains = true, ExportMaliciousIPs = true,
        };
        Assert.Equal(ResponseStatus.LicenseFeatureNotIncluded, (await WithServiceAsync(host, s => s.AddAwsExportAsync(input))).StatusCode);
        Assert.Empty((await WithServiceAsync(host, s => s.GetAWSExportsAsync())).Data);

        var settings = Settings(regions: [Region, "us-east-1"]);
        var exportId = await StoreExportAsync(host, credentialId, settings, "prod export");
        var listed = Assert.Single((await WithServiceAsync(host, s => s.GetAWSExportsAsync())).Data);
        Assert.Equal(("prod export", "prod", 100), (listed.Name, listed.UsedAwsCredentials.Name, listed.Capacity));
        Assert.Equal([Region, "us-east-1"], listed.SelectedAwsRegions.Select(r => r.SystemName));
        Assert.Equal(ResponseStatus.LicenseFeatureNotIncluded, (await WithServiceAsync(host, s => s.UpdateAwsExportAsync(exportId, input))).StatusCode);
        Assert.Equal(ResponseStatus.LicenseFeatureNotIncluded, (await WithServiceAsync(host, s => s.RunAwsExportAsync(exportId))).StatusCode);
        Assert.Empty(Groups(sts.AccessKeyId));

        // Behind the check: the first run creates three stateful rule groups in each region.
        Assert.All(await RunExportStepsAsync(host, exportId), r => Assert.True(r.Success, r.ErrorSummary));
        foreach (var region in new[] { Region, "us-east-1" })
            Assert.Equal(["bramerix-malicious-fqdns", "bramerix-malicious-ips", "bramerix-suricata-rules"], Groups(sts.AccessKeyId, region).Keys.Order());
        var first = Groups(sts.AccessKeyId);

        var rules = first["bramerix-suricata-rules"];
        Assert.Equal(("STATEFUL", 100), (rules.Type, rules.Capacity));
        Assert.Contains("sid:1000001;", rules.RuleGroup.RulesSource.RulesString);

        var fqdns = first["bramerix-malicious-fqdns"].RuleGroup.RulesSource.RulesSourceList;
        Assert.Equal(["malware.example", "phish.example"], fqdns.Targets);
        Assert.Equal(["TLS_SNI", "HTTP_HOST"], fqdns.TargetTypes);
        Assert.Equal(GeneratedRulesType.DENYLIST, fqdns.GeneratedRulesType);

        var ipRules = first["bramerix-malicious-ips"].RuleGroup.RulesSource.StatefulRules;
        Assert.Equal([("198.51.100.7", "ANY"), ("203.0.113.5", "8443")], ipRules.Select(r => (r.Header.Destination, r.Header.DestinationPort)));
        Assert.All(ipRules, r => Assert.Equal((StatefulAction.DROP, "$HOME_NET", StatefulRuleProtocol.IP), (r.Action, r.Header.Source, r.Header.Protocol)));
        Assert.Equal([$"{await IndicatorIdAsync(host, "198.51.100.7")}"], ipRules[0].RuleOptions.Single(o => o.Keyword == "sid").Settings);

        // A second run after new content updates the same groups in place.
        await ImportRulesAsync(host, "alert tcp any any -> any 4444 (msg:\"AWS test second\"; flow:established,to_server; content:\"shell\"; sid:1000004; rev:1;)\n");
        await AddIndicatorsAsync(host, "192.0.2.44", "c2.example");
        Assert.All(await RunExportStepsAsync(host, exportId), r => Assert.True(r.Success, r.ErrorSummary));
        var second = Groups(sts.AccessKeyId);
        foreach (var (name, group) in second)
        {
            Assert.Equal(first[name].Arn, group.Arn);
            Assert.NotEqual(first[name].UpdateToken, group.UpdateToken);
        }
        Assert.Contains("sid:1000004;", second["bramerix-suricata-rules"].RuleGroup.RulesSource.RulesString);
        Assert.Contains("c2.example", second["bramerix-malicious-fqdns"].RuleGroup.RulesSource.RulesSourceList.Targets);
        Assert.Contains("192.0.2.44", second["bramerix-malicious-ips"].RuleGroup.RulesSource.StatefulRules.Select(r => r.Header.Destination));

        // Deleting the export removes its row only: the rule groups stay in AWS as they were.
        Assert.True((await WithServiceAsync(host, s => s.DeleteAwsExportAsync(exportId))).Success);
        Assert.Empty((await WithServiceAsync(host, s => s.GetAWSExportsAsync())).Data);
        Assert.Equal(ResponseStatus.NotFound, (await WithServiceAsync(host, s => s.RunAwsExportAsync(exportId))).StatusCode);
        Assert.Equal(second.Values.Select(g => g.UpdateToken).Order(), Groups(sts.AccessKeyId).Values.Select(g => g.UpdateToken).Order());
    }

    [Fact]
    public async Task J53_ScheduledRunOfAllExports_IsSkippedWithoutTheLicenceTier()
    {
        using var host = await StartWithContentAsync("198.51.100.7", "malware.example");
        var accessKey = NewAccessKey();
        await StoreExportAsync(host, await StoreCredentialAsync(host, accessKey), Settings());

        var task = host.Services.GetServices<IHostedService>().OfType<AWSConnectorScheduledTask>().Single();
        await task.DoWorkAsync(CancellationToken.None);
        Assert.Empty(Groups(accessKey));

        // Run all itself reports success while each export is refused by its own licence check.
        var runAll = await WithServiceAsync(host, s => s.RunAwsConnectorExportsAsync());
        Assert.True(runAll.Success);
        Assert.Empty(Groups(accessKey));
    }

    [Fact]
    public async Task RuleVariables_AreDefinedInTheGroups_AndRulesUsingUndefinedOnesAreLeftOut()
    {
        using var host = await StartWithContentAsync("198.51.100.7");
        var withVariables = NewAccessKey();
        await RunExportStepsAsync(host, await StoreExportAsync(host, await StoreCredentialAsync(host, withVariables, "with"), Settings(variables:
        [
            new AwsConnectorIdsRuleVariable { Name = "HOME_NET", Type = AwsConnectorIdsRuleVariableType.IP_SET, Value = "10.0.0.0/8, 172.16.0.0/12" },
            new AwsConnectorIdsRuleVariable { Name = "HTTP_PORTS", Type = AwsConnectorIdsRuleVariableType.PORT, Value = "80, 8080" },
        ]), "with"));
        var withoutVariables = NewAccessKey();
        await RunExportStepsAsync(host, await StoreExportAsync(host, await StoreCredentialAsync(host, withoutVariables, "without"), Settings(), "without"));

        var rules = Groups(withVariables)["bramerix-suricata-rules"].RuleGroup;
        Assert.Equal(["10.0.0.0/8", "172.16.0.0/12"], rules.RuleVariables.IPSets["HOME_NET"].Definition);
        Assert.Equal(["80", "8080"], rules.RuleVariables.PortSets["HTTP_PORTS"].Definition);
        Assert.Contains("sid:1000002;", rules.RulesSource.RulesString);
        Assert.DoesNotContain("sid:1000003;", rules.RulesSource.RulesString);
        // The address group defines HOME_NET only, the variable its rules use.
        var ips = Groups(withVariables)["bramerix-malicious-ips"].RuleGroup.RuleVariables;
        Assert.Equal(["HOME_NET"], ips.IPSets.Keys);
        Assert.Null(ips.PortSets);

        // Without variables HOME_NET and EXTERNAL_NET stand as names only: rules using any other are left out.
        var plain = Groups(withoutVariables)["bramerix-suricata-rules"].RuleGroup;
        Assert.Null(plain.RuleVariables.IPSets);
        Assert.Contains("sid:1000001;", plain.RulesSource.RulesString);
        Assert.DoesNotContain("sid:1000002;", plain.RulesSource.RulesString);
        Assert.DoesNotContain("sid:1000003;", plain.RulesSource.RulesString);
    }

    [Fact]
    public async Task RuleOrder_IsTheExportsForTheRules_DefaultForTheAddresses_AndAChangeRecreatesTheGroup()
    {
        using var host = await StartWithContentAsync("198.51.100.7");
        var accessKey = NewAccessKey();
        var exportId = await StoreExportAsync(host, await StoreCredentialAsync(host, accessKey), Settings(capacity: 100, order: AwsConnectorStatefulRuleOrder.Strict));
        Assert.All(await RunExportStepsAsync(host, exportId), r => Assert.True(r.Success, r.ErrorSummary));
        Assert.Equal(RuleOrder.STRICT_ORDER, Groups(accessKey)["bramerix-suricata-rules"].RuleGroup.StatefulRuleOptions.RuleOrder);
        Assert.Equal(RuleOrder.DEFAULT_ACTION_ORDER, Groups(accessKey)["bramerix-malicious-ips"].RuleGroup.StatefulRuleOptions.RuleOrder);

        // A group's rule order and capacity are fixed when it is made: a change deletes and remakes it.
        var arn = Groups(accessKey)["bramerix-suricata-rules"].Arn;
        await UpdateExportSettingsAsync(host, exportId, Settings(capacity: 200, indicators: false));
        Assert.All(await RunExportStepsAsync(host, exportId), r => Assert.True(r.Success, r.ErrorSummary));
        var rules = Groups(accessKey)["bramerix-suricata-rules"];
        Assert.Equal((RuleOrder.DEFAULT_ACTION_ORDER, 200, arn), (rules.RuleGroup.StatefulRuleOptions.RuleOrder, rules.Capacity, rules.Arn));
    }

    [Fact]
    public async Task Groups_AreCutToTheirCapacity_OrIndicatorGroupsLeftUntouchedInHardFailMode()
    {
        using var host = await StartWithContentAsync("198.51.100.1", "198.51.100.2", "198.51.100.3", "198.51.100.4", "198.51.100.5",
            "a.example", "b.example", "c.example");
        // Four rules go out without variables (sid 1000001 and three more); capacity 2 keeps the lowest two SIDs.
        await ImportRulesAsync(host, string.Concat(Enumerable.Range(5, 3).Select(i => $"alert tcp any any -> any 4444 (msg:\"AWS test {i}\"; content:\"x{i}\"; sid:100000{i}; rev:1;)\n")));
        var cut = NewAccessKey();
        var rules = Assert.Single(await RunExportStepsAsync(host, await StoreExportAsync(host, await StoreCredentialAsync(host, cut, "cut"),
            Settings(capacity: 2, indicators: false), "cut")));
        Assert.True(rules.Success, rules.ErrorSummary);
        Assert.Equal(["sid:1000001;", "sid:1000005;"], Regex.Matches(Groups(cut)["bramerix-suricata-rules"].RuleGroup.RulesSource.RulesString, @"sid:\d+;").Select(m => m.Value));
        Assert.Contains(rules.Warnings, w => w.Contains("we removed (2) IDS rules") && w.Contains("minimum of (4)"));

        var soft = NewAccessKey();
        var results = await RunExportStepsAsync(host, await StoreExportAsync(host, await StoreCredentialAsync(host, soft, "soft"),
            Settings(capacity: 4, rules: false), "soft"), hardFail: false);
        Assert.All(results, r => Assert.True(r.Success, r.ErrorSummary));
        // An address takes one unit, lowest ids first; a domain two (SNI and Host), with one unit kept spare.
        Assert.Equal(["198.51.100.1", "198.51.100.2", "198.51.100.3", "198.51.100.4"],
            Groups(soft)["bramerix-malicious-ips"].RuleGroup.RulesSource.StatefulRules.Select(r => r.Header.Destination));
        Assert.Equal(["a.example"], Groups(soft)["bramerix-malicious-fqdns"].RuleGroup.RulesSource.RulesSourceList.Targets);

        var hard = NewAccessKey();
        results = await RunExportStepsAsync(host, await StoreExportAsync(host, await StoreCredentialAsync(host, hard, "hard"),
            Settings(capacity: 4, rules: false), "hard"));
        Assert.All(results, r => Assert.Equal(ResponseStatus.BackendError, r.StatusCode));
        Assert.Contains("increase the export capacity to minimum of (7)", results[0].ErrorSummary);
        Assert.Contains("increase the export capacity to minimum of (5)", results[1].ErrorSummary);
        Assert.Empty(Groups(hard));
    }
}
