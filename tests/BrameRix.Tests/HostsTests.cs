/*
 * Hosts (issue 12): what a sensor host's agent calls, through HostsController resolved from the
 * program's own container on MariaDB: the liveness check and the heartbeat (J22), the rules pull
 * (J23) and the IP-reputation and dataset pulls (J24). The program runs unlicensed, as a fresh
 * installation does, so these gated paths are called behind the licence gate. Each test's host is
 * stored the way the cluster deploy stores it (cluster, Default group, host with its API key, two
 * Suricata instances, conf set 1). The indicators the pulls select are added once, through the
 * indicator service, from two sources.
 */
using System.Net;
using System.Reflection;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using BrameRix.Controllers;
using BrameRix.Data;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Dtos.HostDtos;
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Dtos.UserDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.Extensions.DtoMapping;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services;
using BrameRix.Services.IDSRuleService;
using BrameRix.Services.Interfaces;
using BrameRix.Services.RBAC;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace BrameRix.Tests;

/// <summary>
/// Started once and shared by every test in HostsTests through IClassFixture, so the indicators
/// seeded here are the ones that every pull test counts. A test that adds indicators of its own
/// must remove them again, or later counts such as the three IP lines in J24 would change.
/// </summary>
public sealed class HostsFixture : IAsyncLifetime
{
    /// <summary>
    /// Written into the host's configuration below and compared with the Retry-After header in J23,
    /// so both sides take the value from this one constant.
    /// </summary>
    public const int RetryAfterSeconds = 7;
    /// <summary>
    /// The only SHA256 indicator, seeded at score 7. J24 expects it alone in the hash list and
    /// expects the dataset rules to refer to a score-7 hash list only.
    /// </summary>
    public const string Sha256Score7 = "9f86d081884c7d659a2feaa0c55ad015a3bf4f1b2b0b822cd15d6c15b0f00a08";

    /// <summary>
    /// Configuration values are strings, so the retry delay is passed through ToString under the
    /// advanced-settings key.
    /// </summary>
    public TestHost Host { get; } = new(new() { ["AdvancedSettings:GeneratedPayloadRetryAfterSeconds"] = RetryAfterSeconds.ToString() });
    public long UserId { get; private set; }

    public async Task InitializeAsync()
    {
        // The host is started before any scope is taken from it; the admin's id is kept in UserId,
        // which every test's caller carries as its "Id" claim.
        await Host.StartAsync();
        await using var scope = Host.Scope();
        var services = scope.ServiceProvider;
        UserId = await Host.AddAdminUserAsync("sensor-admin", "Sensor-Admin-1", "sensor-admin@example.test");

        var indicators = services.GetRequiredService<IIndicatorService>();
        // Adds one batch of indicators, all of which share a status, a score and a source; the 30
        // is passed through unchanged. A failed batch fails the fixture, and with it every test in
        // the class.
        async Task AddAsync(string source, long score, IndicatorStatus status, params (string Value, IndicatorType Type)[] values)
        {
            var added = await indicators.CreateIndicatorsAsync(
                values.Select(v => new KeyValuePair<Indicator, ICollection<IndicatorAttribute>>(new Indicator { Value = v.Value, Type = v.Type }, [])).ToList(),
                status, score, 30, source);
            Assert.True(added.Success, added.ErrorSummary);
        }
        // Seed, traced into J24's expectations: feed-a gets the score-3 IP and FQDN, then the
        // score-7 IP_PORT, FQDN and SHA256; feed-b gets an enabled score-7 IP and URL and a
        // disabled score-7 IP and FQDN. The pulls therefore list three IPs and two FQDNs, and the
        // disabled pair appears nowhere.
        await AddAsync("feed-a", 3, IndicatorStatus.Enabled, ("203.0.113.10", IndicatorType.IP), ("worse.example", IndicatorType.FQDN));
        await AddAsync("feed-a", 7, IndicatorStatus.Enabled, ("203.0.113.30:8080", IndicatorType.IP_PORT), ("bad.example", IndicatorType.FQDN), (Sha256Score7, IndicatorType.SHA256));
        await AddAsync("feed-b", 7, IndicatorStatus.Enabled, ("203.0.113.20", IndicatorType.IP), ("http://bad.example/x", IndicatorType.URL));
        await AddAsync("feed-b", 7, IndicatorStatus.Disabled, ("203.0.113.40", IndicatorType.IP), ("off.example", IndicatorType.FQDN));
    }

    public Task DisposeAsync()
    {
        // TestHost is disposed synchronously, so the completed task is returned.
        Host.Dispose();
        return Task.CompletedTask;
    }
}

/// <summary>
/// Each call goes through its own service scope, as a request would, and every scope is kept until
/// the test ends.
/// </summary>
public class HostsTests(HostsFixture fixture) : IClassFixture<HostsFixture>, IAsyncLifetime
{
    /// <summary>
    /// The scopes are kept so that contexts and services resolved by the helpers stay usable while
    /// a test holds them; DisposeAsync releases them all at the end.
    /// </summary>
    private readonly List<AsyncServiceScope> _scopes = [];

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        foreach (var scope in _scopes)
            await scope.DisposeAsync();
    }

    private IServiceProvider NewScope()
    {
        var scope = fixture.Host.Scope();
        _scopes.Add(scope);
        return scope.ServiceProvider;
    }

    /// <summary>
    /// The non-empty authentication type makes the identity count as authenticated. RequestServices
    /// is the controller's own scope, so anything the action resolves from the HttpContext shares
    /// that scope's context.
    /// </summary>
    private HttpContext Caller(IServiceProvider services) => new DefaultHttpContext
    {
        RequestServices = services,
        User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Id", fixture.UserId.ToString())], "BrameRixAuth"))
    };

    /// <summary>A controller in a scope of its own, as each request gets one.</summary>
    private T Controller<T>(params object[] with) where T : ControllerBase
    {
        var services = NewScope();
        var controller = ActivatorUtilities.CreateInstance<T>(services, with);
        controller.ControllerContext = new ControllerContext { HttpContext = Caller(services) };
        return controller;
    }

    /// <summary>
    /// Each read of this property builds a new controller in a new scope. A test that must look at
    /// the same controller's Response afterwards, as J23 does, keeps the instance in a variable
    /// instead.
    /// </summary>
    private HostsController Hosts => Controller<HostsController>();

    /// <summary>
    /// Each read opens a fresh context, so queries see what the actions committed rather than
    /// entities a context is already tracking.
    /// </summary>
    private BrameRixContext Db => NewScope().GetRequiredService<BrameRixContext>();

    /// <summary>The status and plain-text body of a file action's reply.</summary>
    private static async Task<(int Status, string? Text)> TextOf(ActionResult result)
    {
        // Maps the shapes the pull actions return onto a status and a text. A file stream counts
        // as 200 and is read to the end; an ObjectResult without a status counts as 200 and gives
        // text only when its value is a string. Any other result throws with its type name, so an
        // unexpected reply fails the test.
        switch (result)
        {
            case FileStreamResult file:
                // The stream is disposed once it has been read.
                await using (file.FileStream)
                    return (200, await new StreamReader(file.FileStream).ReadToEndAsync());
            case ObjectResult o:
                return (o.StatusCode ?? 200, o.Value as string);
            case StatusCodeResult c:
                return (c.StatusCode, null);
            default:
                throw new InvalidOperationException(result.GetType().Name);
        }
    }

    /// <summary>
    /// Every pull asks as the given host's API key; the instance defaults to ids1.
    /// </summary>
    private static HostRulesInputDto Pull(Host host, string instance = "ids1") => new() { APIKEY = host.ApiKey, InstanceName = instance };

    /// <summary>
    /// A deployed cluster stored as DeployNewClusterAsync stores it after its playbook run: a Fresh
    /// cluster whose configuration BrameRix manages, its Default group, one host with the API key
    /// the setup gives it and the facts the run reported, two Suricata instances (inactive until
    /// the host reports), and conf set 1.
    /// </summary>
    private async Task<Host> DeployedHostAsync(string name)
    {
        // One context is kept for the whole setup, so cluster, group, host, instances and conf set
        // are saved together by a single SaveChangesAsync and their keys are linked through the
        // navigation properties.
        var db = Db;
        var now = DateTime.UtcNow;
        var capabilities = new ClusterCapabilitiesInputDto { ServiceControl = true, PackageManagement = true, ConfigurationManagement = true };
        var cluster = new Cluster
        {
            Name = name,
            DeploymentType = DeploymentType.Fresh,
            Capabilities = capabilities.ToEntity(DeploymentType.Fresh),
            TargetSoftwares = new List<TargetSoftwareInputDto>
            {
                new() { Name = "Suricata", MajorVersion = "7", Version = "7.0.10", Type = SoftwareType.IDS, Repository = RepositoryType.OSDefault }
            }.ToEntity(),
            SSHUserAccount = "bramerix",
            CreatedAt = now,
            UpdatedAt = now,
            Settings = new ClusterSettings { RulesManagement = new RulesManagementSettings { AutoRegisterRulesInConfig = false } },
        };
        var group = new ConfGroup { Name = "Default", Description = "Default hosts config group", Cluster = cluster, CreatedAt = now, UpdatedAt = now };
        var host = new Host
        {
            Name = $"{name}.example",
            FQDN = $"{name}.example",
            ApiKey = Utils.GenerateRandomHostApiKey(),
            Distribution = "Debian",
            NetworkInterfaces = ["lo", "eth0"],
            ConfGroup = group,
            CreatedAt = now,
            UpdatedAt = now,
        };
        db.AddRange(cluster, group, host);
        // Both instances monitor eth0 and not lo, which is the choice the heartbeat merge is
        // expected to keep.
        foreach (var instanceName in new[] { "ids1", "ids2" })
        {
            var instance = new HostServiceInstanceInputDto
            {
                Name = instanceName,
                TargetSoftwareName = "Suricata",
                TargetSoftwareType = SoftwareType.IDS,
                Interfaces = [new HostInterfaceInputDto { Name = "eth0", IsMonitored = true }, new HostInterfaceInputDto { Name = "lo" }]
            }.ToEntity();
            // Both statuses start as inactive, so any other value the tests read must have come
            // from a heartbeat.
            instance.ConfiguredServiceStatus = instance.ActualServiceStatus = "inactive";
            instance.Uptime = instance.CreatedAt = instance.UpdatedAt = now;
            instance.Host = host;
            db.Add(instance);
        }
        db.Add(new ConfSet { Version = 1, Notes = "Initial Configuration.", CreatedBy = "sensor-admin", CreatedAt = now, ConfGroup = group });
        await db.SaveChangesAsync();
        return host;
    }

    /// <summary>
    /// Reads the instance untracked from a fresh context. J23 compares a snapshot taken before the
    /// pull with one taken after it, which only works if each read goes back to the database.
    /// </summary>
    private async Task<HostServiceInstance> InstanceAsync(Host host, string name) =>
        await Db.HostServiceInstances.AsNoTracking().SingleAsync(i => i.HostId == host.Id && i.Name == name);

    // J22 -----------------------------------------------------------------------------------------

    [Fact]
    public async Task J22_TestApiAnswersBehindTheGate_TheGateRefusesItUnlicensed()
    {
        // The action is called directly, outside the HTTP pipeline, so the licence gate does not
        // run and the reply's message travels in ErrorSummary.
        var reply = Assert.IsType<OkObjectResult>(Hosts.HostApiTestAsync());
        var body = Assert.IsType<ApiResponse<bool>>(reply.Value);
        Assert.True(body.Success);
        Assert.Equal("API IS WORKING!", body.ErrorSummary);

        // The same route through the real pipeline meets the gate, which answers 402 while the
        // program is unlicensed.
        var gated = await fixture.Host.CreateClient().GetAsync("/api/v1/Hosts/testapi");
        Assert.Equal(HttpStatusCode.PaymentRequired, gated.StatusCode);
    }

    [Fact]
    public async Task J22_HeartbeatFromTwoInstancesChangesWhatTheClusterViewShows()
    {
        var host = await DeployedHostAsync("beat");
        // Two counter samples ten seconds apart of uptime. With the t0 and t1 numbers, the
        // expected rates at the ids1 check work out as (3000 − 1000) / 10 = 200 packets and
        // (150000 − 50000) / 10 = 10000 bytes per second. The totals, 3000 captured and 30
        // dropped, are the t1 values.
        var metrics = JsonSerializer.SerializeToElement(new
        {
            suricata_rules_stats = new { message = new[] { new { rules_loaded = 120, rules_failed = 2 } } },
            suricata_counters = new
            {
                t0 = new { message = new { uptime = 100, capture = new { kernel_packets = 1000, kernel_drops = 10, errors = 0 }, decoder = new { pkts = 1000, bytes = 50000 } } },
                t1 = new { message = new { uptime = 110, capture = new { kernel_packets = 3000, kernel_drops = 30, errors = 0 }, decoder = new { pkts = 3000, bytes = 150000 } } },
            }
        });
        var heartbeat = new HostHeartbeatInputDto
        {
            APIKEY = host.ApiKey,
            Architecture = "x86_64",
            Distribution = "Debian",
            DistributionVersion = "12",
            Kernel = "Linux",
            KernelVersion = "6.1.0-18-amd64",
            PythonVersion = "3.11.2",
            NetworkInterfaces = ["eth0", "eth1"],
            HostMetrics = new HostMetrics { DiskUsage = "41%" },
            ServicesStatus =
            [
                new ServiceStatusInputDto
                {
                    Name = "Suricata",
                    Version = "7.0.10",
                    AvailableVersions = ["7.0.11"],
                    Instances =
                    [
                        new InstanceStatusInputDto { InstanceName = "ids1", Status = "active", Uptime = "Mon 2025-01-06 10:00:00 UTC", Metrics = metrics },
                        new InstanceStatusInputDto { InstanceName = "ids2", Status = "failed", Uptime = "Tue 2025-01-07 08:30:00" },
                    ]
                }
            ]
        };

        var reply = Assert.IsType<OkObjectResult>(await Hosts.HandleHostHeartbeatAsync(heartbeat));
        Assert.True(Assert.IsType<ApiResponse<bool>>(reply.Value).Data);

        // The cluster id is reached through the host's group, so the check reads the cluster view
        // the way an operator would.
        var clusterId = (await Db.Hosts.AsNoTracking().Include(h => h.ConfGroup).ThenInclude(g => g.Cluster).SingleAsync(h => h.Id == host.Id)).ConfGroup!.Cluster.Id;
        var view = Assert.IsType<ApiResponse<ClusterOutputDto>>(Assert.IsAssignableFrom<ObjectResult>(await Controller<ClustersController>().GetClusterAsync(clusterId)).Value).Data!;
        // The deployed cluster has exactly one group with exactly one host, so Single fails if the
        // heartbeat added either.
        var shown = Assert.Single(Assert.Single(view.ConfGroups!).Hosts!);
        Assert.Equal(("x86_64", "12", "6.1.0-18-amd64", "3.11.2"), (shown.Architecture, shown.DistributionVersion, shown.KernelVersion, shown.PythonVersion));
        Assert.Equal(["eth0", "eth1"], shown.NetworkInterfaces);
        var suricata = Assert.Single(shown.ServicesVersion!);
        Assert.Equal(("Suricata", "7.0.10"), (suricata.Name, suricata.Version));
        Assert.Equal("41%", shown.LastHeartBeat!.HostMetrics.DiskUsage);

        var ids1 = shown.ServicesInstances!.Single(i => i.Name == "ids1");
        // The rule counts come from the rules_loaded and rules_failed of the single rules-stats
        // message.
        Assert.Equal(("active", 120, 2), (ids1.ActualServiceStatus, ids1.LoadedRules, ids1.FailedRules));
        Assert.Equal((3000ul, 200ul, 30ul, 10000ul), (ids1.Metrics.TotalCapturedPackets, ids1.Metrics.CapturedPacketsPerSecond, ids1.Metrics.TotalDroppedPackets, ids1.Metrics.CapturedBytesPerSecond));
        Assert.Equal(new DateTime(2025, 1, 6, 10, 0, 0), ids1.Uptime);
        // The host's new interface list is merged in, keeping the monitoring choice for eth0.
        Assert.Equal(["eth0=True", "eth1=False"], ids1.Interfaces!.Select(i => $"{i.Name}={i.IsMonitored}"));

        var ids2 = shown.ServicesInstances!.Single(i => i.Name == "ids2");
        // With no metrics, ids2 is expected to report zero loaded rules.
        Assert.Equal(("failed", 0), (ids2.ActualServiceStatus, ids2.LoadedRules));
        Assert.Equal(new DateTime(2025, 1, 7, 8, 30, 0), ids2.Uptime);
    }

    [Fact]
    public async Task HeartbeatNumbersAnUnnamedInstanceAmongItsSoftware()
    {
        var host = await DeployedHostAsync("unnamed");
        // Instances: a Filebeat one, then an unnamed Suricata one, which the rules pulls call "1".
        await Db.HostServiceInstances.Where(i => i.HostId == host.Id && i.Name == "ids1").ExecuteUpdateAsync(s => s.SetProperty(i => i.TargetSoftwareName, "Filebeat"));
        await Db.HostServiceInstances.Where(i => i.HostId == host.Id && i.Name == "ids2").ExecuteUpdateAsync(s => s.SetProperty(i => i.Name, (string?)null));
        // The heartbeat names the instance "1", the position of the unnamed row among the host's
        // instances of that software; the Filebeat row is not counted.
        var heartbeat = new HostHeartbeatInputDto
        {
            APIKEY = host.ApiKey,
            HostMetrics = new HostMetrics(),
            ServicesStatus = [new ServiceStatusInputDto { Name = "Suricata", Instances = [new InstanceStatusInputDto { InstanceName = "1", Status = "failed" }] }]
        };
        Assert.IsType<OkObjectResult>(await Hosts.HandleHostHeartbeatAsync(heartbeat));
        Assert.Equal("failed", (await Db.HostServiceInstances.AsNoTracking().SingleAsync(i => i.HostId == host.Id && i.Name == null)).ActualServiceStatus);
    }

    [Fact]
    public async Task UnknownOrWrongHostKeyIsRefused()
    {
        var host = await DeployedHostAsync("keys");
        // A second host is deployed so the final check also covers a host whose key was never
        // used.
        var other = await DeployedHostAsync("keys-other");
        var unknownKey = Utils.GenerateRandomHostApiKey();

        var heartbeat = new HostHeartbeatInputDto { APIKEY = unknownKey, HostMetrics = new HostMetrics(), ServicesStatus = [] };
        // An unknown key on the heartbeat comes back as 404 both in the result type and in the
        // response's own status code.
        var refused = Assert.IsType<NotFoundObjectResult>(await Hosts.HandleHostHeartbeatAsync(heartbeat));
        Assert.Equal(ResponseStatus.NotFound, Assert.IsType<ApiResponse<bool>>(refused.Value).StatusCode);

        var unknown = new HostRulesInputDto { APIKEY = unknownKey, InstanceName = "ids1" };
        // TextOf turns each refusal into its status, so the same 404 check works whatever result
        // type each pull uses.
        Assert.Equal(404, (await TextOf(await Hosts.GetHostSuricataIDSRulesAsync(unknown))).Status);
        Assert.Equal(404, (await TextOf(await Hosts.GetHostSuricataIPrepIndicatorsFileAsync(unknown))).Status);
        Assert.Equal(404, (await TextOf(await Hosts.GetHostSuricataDatasetsRulesFileAsync(unknown))).Status);
        // A known key asking for an instance its host does not run.
        Assert.Equal(404, (await TextOf(await Hosts.GetHostSuricataIPrepCategoriesFileAsync(Pull(host, "ids3")))).Status);

        // Nothing was stored for either host.
        Assert.All(await Db.Hosts.AsNoTracking().Where(h => h.Id == host.Id || h.Id == other.Id).ToListAsync(), h => Assert.Null(h.LastHeartBeat));
    }

    // J23 -----------------------------------------------------------------------------------------

    [Fact]
    public async Task J23_RulesPullGivesTheInstanceItsEnabledRules_202WithRetryAfterWhileTheyAreBeingBuilt()
    {
        var host = await DeployedHostAsync("rules");
        var ids1 = await InstanceAsync(host, "ids1");

        // The rules, as an operator imports them, one of them deployed to ids1 only.
        var idsRules = NewScope().GetRequiredService<IIDSRuleService>();
        // Two rules, 2000001 and 2000002; only 2000001 is later limited to ids1.
        var rules = Encoding.UTF8.GetBytes("""
            alert tcp any any -> $HOME_NET 22 (msg:"SSH scan"; sid:2000001; rev:1;)
            alert udp any any -> any 53 (msg:"DNS to evil"; content:"evil"; sid:2000002; rev:1;)
            """);
        var imported = await idsRules.ImportRulesFromFileAsync([new FormFile(new MemoryStream(rules), 0, rules.Length, "Files", "sensor.rules")],
            "Enabled", "Enabled", "Expired", false, "operator", DeploymentMode.Default, null, "sensor-admin");
        Assert.True(imported.Success, imported.ErrorSummary);
        // A template with both policies set to not deployed, so it reaches nothing until an
        // instance is included.
        var template = await idsRules.CreateIdsRuleDeploymentTemplateAsync(new CreateIdsRuleDeploymentTemplateInputDto
        {
            Name = "ids1 only", NewClusterPolicy = NewClusterDeploymentPolicy.NotDeployed, NewResourcePolicy = NewResourceDeploymentPolicy.NotDeployed
        }, "sensor-admin");
        Assert.True(template.Success, template.ErrorSummary);
        // Includes ids1 as the template's only instance.
        Assert.True((await idsRules.UpdateIdsRuleDeploymentTemplateAsync(template.Data!.Id, new UpdateIdsRuleDeploymentTemplateInputDto
        {
            InstanceRelationships = [new BaseDeploymentRelationshipDto { ResourceId = ids1.Id, RelationshipType = DeploymentRelationshipType.Include }]
        }, "sensor-admin")).Success);
        var ssh = await Db.IDSRules.AsNoTracking().SingleAsync(r => r.SignatureId == 2000001);
        // Puts rule 2000001 in custom mode with that template. Rule 2000002 stays in default mode,
        // so ids1 is expected to get both rules and ids2 only 2000002.
        Assert.True((await idsRules.ChangeIdsRulesDeploymentSettingsAsync(new ChangeIdsRulesDeploymentSettingsInputDto
        {
            DeploymentMode = DeploymentMode.Custom, DeploymentTemplate = new IdsRuleDeploymentTemplateInputDto { Id = template.Data.Id }, Rules = [new IDSRuleInputDto { Id = ssh.Id }]
        }, "sensor-admin")).Success);

        // While the rules builder reports it is still compiling, the sensor is told to come back.
        var compilingHostService = ActivatorUtilities.CreateInstance<HostService>(NewScope(), CompilingRules.Create());
        var compiling = Controller<HostsController>(compilingHostService);
        var accepted = await compiling.GetHostSuricataIDSRulesAsync(Pull(host));
        Assert.Equal(202, Assert.IsAssignableFrom<ObjectResult>(accepted).StatusCode);
        // Read from the same controller that answered with 202, since a new one from Hosts would
        // have an empty Response.
        Assert.Equal(HostsFixture.RetryAfterSeconds.ToString(), compiling.Response.Headers.RetryAfter.ToString());

        // From here on the container's real rules service is used again.
        var (status, forIds1) = await TextOf(await Hosts.GetHostSuricataIDSRulesAsync(Pull(host, "ids1")));
        Assert.Equal(200, status);
        Assert.Contains("sid:2000001", forIds1);
        Assert.Contains("sid:2000002", forIds1);
        var (_, forIds2) = await TextOf(await Hosts.GetHostSuricataIDSRulesAsync(Pull(host, "ids2")));
        Assert.DoesNotContain("sid:2000001", forIds2);
        Assert.Contains("sid:2000002", forIds2);
        // Compared with the snapshot taken before any pull, so the rules pull must have moved
        // LastRulesUpdate forward.
        Assert.True((await InstanceAsync(host, "ids1")).LastRulesUpdate > ids1.LastRulesUpdate);
    }

    /// <summary>
    /// An IDS rules builder that is still compiling: the state the rules pull answers with 202.
    /// </summary>
    public class CompilingRules : DispatchProxy
    {
        /// <summary>
        /// DispatchProxy generates an IIDSRuleService whose every call is routed through Invoke
        /// below.
        /// </summary>
        public static IIDSRuleService Create() => Create<IIDSRuleService, CompilingRules>();

        /// <summary>
        /// Only the enabled-rules call is answered: successfully, but with the
        /// compilation-under-process status and an inline placeholder payload. Any other method
        /// throws NotSupportedException, so a pull that needed anything else from the rules service
        /// would fail the test.
        /// </summary>
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) =>
            targetMethod!.Name == nameof(IIDSRuleService.GetEnabledAndTransformedIDSRulesAsync)
                ? Task.FromResult(new ServiceResponse<GeneratedPayload>(true, ResponseStatus.IDSRulesCompilationUnderProcess, GeneratedPayload.Inline("#compiling")))
                : throw new NotSupportedException(targetMethod.Name);
    }

    // J24 -----------------------------------------------------------------------------------------

    [Fact]
    public async Task J24_IpReputationAndDatasetPullsAreBuiltFromTheIndicatorsTheirTypeSelects()
    {
        var host = await DeployedHostAsync("iocs");

        // Categories are numbered by source, feed-a as 1 and feed-b as 2, followed by two fixed
        // categories, 3 and 4.
        var (categoriesStatus, categories) = await TextOf(await Hosts.GetHostSuricataIPrepCategoriesFileAsync(Pull(host)));
        Assert.Equal(200, categoriesStatus);
        Assert.Equal(
            ["1,bramerix_ioc_category_1,feed-a", "2,bramerix_ioc_category_2,feed-b",
             "3,bramerix_ioc_category_3,BrameRix Indicator observed in multiple sources", "4,bramerix_ioc_category_4,BrameRix Indicator"],
            Lines(categories));

        // Enabled IP and IP_PORT indicators, the port cut off, with their source's category.
        var (_, ips) = await TextOf(await Hosts.GetHostSuricataIPrepIndicatorsFileAsync(Pull(host)));
        // Each line is value, category, score. The feed-a IP at score 3 is category 1; the feed-b
        // IP at 7 is category 2; the feed-a IP_PORT at 7 has lost its port and is category 1. The
        // disabled feed-b IP is absent.
        Assert.Equal(["203.0.113.10,1,3", "203.0.113.20,2,7", "203.0.113.30,1,7"], Lines(ips).Order());

        var (_, ipRules) = await TextOf(await Hosts.GetHostSuricataIPrepRulesFileAsync(Pull(host)));
        // Only the alert rules are counted; comment lines are already dropped by Lines.
        var ipRuleLines = Lines(ipRules).Where(l => l.StartsWith("alert ip")).ToList();
        // The factor 4 matches the four categories of the categories file.
        Assert.Equal(4 * 10 * 2, ipRuleLines.Count);
        // A destination-reputation rule for category 2 at score 7, with a sid starting 1900.
        Assert.Contains(ipRuleLines, l => l.Contains("iprep:dst,bramerix_ioc_category_2,=,7;") && l.Contains("sid:1900"));

        var (_, fqdns) = await TextOf(await Hosts.GetHostSuricataDatasetsFQDNsIndicatorsFileAsync(Pull(host)));
        // Each FQDN line is the Base64 of the UTF-8 name plus its score. Ordinal ordering makes
        // the expected order independent of culture, and neither the disabled FQDN nor the URL
        // appears.
        Assert.Equal([Base64("bad.example") + ",7", Base64("worse.example") + ",3"], Lines(fqdns).Order(StringComparer.Ordinal));
        var (_, hashes) = await TextOf(await Hosts.GetHostSuricataDatasetsSHA256IndicatorsFileAsync(Pull(host)));
        Assert.Equal([HostsFixture.Sha256Score7], Lines(hashes));

        // FQDN rules for every score, file-hash rules only for the score that has SHA256 indicators.
        var (_, datasetRules) = await TextOf(await Hosts.GetHostSuricataDatasetsRulesFileAsync(Pull(host)));
        var datasetRuleLines = Lines(datasetRules);
        Assert.Equal(5 * 10 + 6 * 2, datasetRuleLines.Count);
        // Dataset paths carry the instance name that was pulled, here ids1.
        Assert.Contains(datasetRuleLines, l => l.Contains("load /etc/suricata/instance-ids1/datasets/bramerix_fqdn_indicators.list"));
        Assert.Equal(12, datasetRuleLines.Count(l => l.Contains("/etc/suricata/instance-ids1/datasets/bramerix_sha256_indicators_score7.list")));
        // No SHA256 indicator has score 3, so no rule refers to a score-3 hash list.
        Assert.DoesNotContain(datasetRuleLines, l => l.Contains("bramerix_sha256_indicators_score3.list"));

        // Any of the pulls above may have set the timestamp; the check only asks that it is no
        // longer the default.
        Assert.NotEqual(default, (await InstanceAsync(host, "ids1")).LastIndicatorsUpdate);
    }

    [Fact]
    public async Task ScoreFilterKeepsOnlyTheIndicatorsOfThatScore()
    {
        var host = await DeployedHostAsync("scores");

        // The second argument keeps one score; the header names it.
        var (_, ips7) = await TextOf(await Hosts.GetHostSuricataIPrepIndicatorsFileAsync(Pull(host), 7));
        Assert.StartsWith("#BrameRix Auto-generated IP Reputation Indicators with score: 7", ips7);
        // Only the first field is compared, so the check is on which IPs are kept rather than on
        // their categories.
        Assert.Equal(["203.0.113.20", "203.0.113.30"], Lines(ips7).Select(l => l.Split(',')[0]).Order());
        var (_, fqdns3) = await TextOf(await Hosts.GetHostSuricataDatasetsFQDNsIndicatorsFileAsync(Pull(host), 3));
        Assert.Equal([Base64("worse.example") + ",3"], Lines(fqdns3));
        var (_, hashes3) = await TextOf(await Hosts.GetHostSuricataDatasetsSHA256IndicatorsFileAsync(Pull(host), 3));
        // The only hash has score 7, so score 3 leaves nothing but comment lines, which Lines
        // drops.
        Assert.Empty(Lines(hashes3));
        // A score nothing has gives the header alone.
        var (status, ips9) = await TextOf(await Hosts.GetHostSuricataIPrepIndicatorsFileAsync(Pull(host), 9));
        Assert.Equal(200, status);
        Assert.Equal("#BrameRix Auto-generated IP Reputation Indicators with score: 9", ips9!.Trim());
        // The service itself, called without a score, keeps every score as its header says.
        var unscored = await ActivatorUtilities.CreateInstance<HostService>(NewScope()).GetHostSuricataIPrepIndicatorsFileAsync(Pull(host));
        var ipsAll = await unscored.Data!.ReadAsStringAsync();
        Assert.StartsWith("#BrameRix Auto-generated IP Reputation Indicators with score: All Scores", ipsAll);
        // All three enabled IP indicators, across scores 3 and 7.
        Assert.Equal(3, Lines(ipsAll).Count);
    }

    [Fact]
    public async Task IndicatorDeletedAfterAPullIsGoneFromTheNextPull()
    {
        var host = await DeployedHostAsync("deleted");
        var indicators = NewScope().GetRequiredService<IIndicatorService>();
        // Score 5 is used by no seeded indicator, and feed-a is an existing source, so no new
        // category is created. These two indicators join the shared fixture data until they are
        // deleted below.
        Assert.True((await indicators.CreateIndicatorsAsync(
            [new(new Indicator { Value = "203.0.113.50", Type = IndicatorType.IP }, []), new(new Indicator { Value = "gone.example", Type = IndicatorType.FQDN }, [])],
            IndicatorStatus.Enabled, 5, 30, "feed-a")).Success);
        Assert.Contains("203.0.113.50,", (await TextOf(await Hosts.GetHostSuricataIPrepIndicatorsFileAsync(Pull(host)))).Text);
        Assert.Contains(Base64("gone.example"), (await TextOf(await Hosts.GetHostSuricataDatasetsFQDNsIndicatorsFileAsync(Pull(host)))).Text);

        // Deletes by value. Because the fixture's indicators are shared, the deletion also returns
        // the data to the seed that the counting tests expect.
        Assert.True((await indicators.DeleteIndicatorsAsync(new List<string> { "203.0.113.50", "gone.example" })).Success);

        Assert.DoesNotContain("203.0.113.50,", (await TextOf(await Hosts.GetHostSuricataIPrepIndicatorsFileAsync(Pull(host)))).Text);
        Assert.DoesNotContain(Base64("gone.example"), (await TextOf(await Hosts.GetHostSuricataDatasetsFQDNsIndicatorsFileAsync(Pull(host)))).Text);
    }

    /// <summary>The lines of a generated file, without its comment lines.</summary>
    private static List<string> Lines(string? file) =>
        file!.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Where(l => !l.StartsWith('#')).ToList();

    /// <summary>
    /// The same encoding the FQDN dataset lines are expected to use: Base64 of the UTF-8 bytes.
    /// </summary>
    private static string Base64(string value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
}
