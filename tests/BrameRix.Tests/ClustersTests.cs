/*
 * Clusters: sensor clusters and their configuration through ClustersController, ConfGroupsController
 * and ConfSetsController resolved from the program's own container on MariaDB, with the stubs/
 * ansible-playbook stand-in as the playbook runner. The program runs unlicensed, as a fresh
 * installation does, and no key is made: creating a cluster and adding hosts are refused by the
 * licence limits (tested as such), so the cluster the other jobs work on is stored the way
 * DeployNewClusterAsync stores it after its checks, from the same setup and deployment run
 * (PrepareNewClusterSetupAsync, then the deploy playbook through the stand-in).
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using System.Text.Json;
using BrameRix.Controllers;
using BrameRix.Data;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Dtos.ConfGroupDto;
using BrameRix.Dtos.HostDtos;
using BrameRix.Dtos.UserDtos;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Infrastructure.Extensions.DtoMapping;
using BrameRix.Infrastructure.Filters;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.AnsiblePlaybookService;
using BrameRix.Services.ClusterService;
using BrameRix.Services.ConfAttributeService;
using BrameRix.Services.Interfaces;
using BrameRix.Services.RBAC;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace BrameRix.Tests;

/// <summary>
/// One program for the class. Its ansible-playbook runs the stand-in, reporting unreachable the
/// hosts a test names through Unreachable, and logs each argument list.
/// </summary>
public sealed class ClustersFixture : IAsyncLifetime
{
    /// <summary>
    /// Runs the cluster, conf group and conf set controller actions against one shared running
    /// host, checking HTTP status, ApiResponse payloads, stored rows and the argument lists the
    /// playbook binary logged. ClustersFixture starts that host once for the whole class, points
    /// its playbook binary setting at a generated shell wrapper, and adds the admin user whose Id
    /// every Session carries as a claim. Most tests first call DeployAsync to store a cluster under
    /// unique names and FQDNs, then call actions through a signed-in Session and reread state with
    /// LoadAsync in a fresh scope. All tests share one database and one log file, so they keep
    /// apart by names and by counting log lines with Runs before the action they check.
    /// </summary>
    public string Directory { get; } = System.IO.Directory.CreateTempSubdirectory("bramerix_clusters_").FullName;
    /// <summary>
    /// Each line is read as one JSON string array, the argument list of one playbook run, in run
    /// order. Runs, LastTags, TagsOfRunsAfter and ApiKeysSentToHosts all read it, but only Runs
    /// copes with the file not existing yet.
    /// </summary>
    public string StubLog => Path.Combine(Directory, "argv.jsonl");
    /// <summary>
    /// Holds a comma-separated FQDN list. The wrapper reads it at every run rather than once at
    /// start, so writing or deleting it between two controller calls changes what the very next run
    /// reports.
    /// </summary>
    private string UnreachableFile => Path.Combine(Directory, "unreachable");
    /// <summary>
    /// Null until InitializeAsync has run; xUnit calls that before the first test of the class, so
    /// tests never see the null.
    /// </summary>
    public TestHost Host { get; private set; } = null!;
    /// <summary>
    /// The database id of the operator account; each Session turns it into the "Id" claim its
    /// HttpContext carries.
    /// </summary>
    public long UserId { get; private set; }

    /// <summary>
    /// Order matters here: the wrapper must exist and be executable before the host starts, because
    /// the host is built with the wrapper's path as its playbook binary.
    /// </summary>
    public async Task InitializeAsync()
    {
        // The wrapper lives in the fixture's temp directory, so DisposeAsync removes it with the
        // log and the unreachable list.
        var binary = Path.Combine(Directory, "ansible-playbook");
        // The cat error is sent to /dev/null, so with no unreachable file the variable is exported
        // empty. exec replaces the shell with the repository script, so that script's exit status
        // and output are exactly what the program sees, and "$@" hands it every argument
        // unchanged. The paths are baked in single-quoted when the script is written.
        await File.WriteAllTextAsync(binary,
            "#!/bin/sh\n" +
            $"export ANSIBLE_STUB_UNREACHABLE=\"$(cat '{UnreachableFile}' 2>/dev/null)\"\n" +
            $"export ANSIBLE_STUB_LOG='{StubLog}'\n" +
            $"exec '{Path.Combine(TestHost.RepositoryDirectory, "stubs", "ansible-playbook")}' \"$@\"\n");
        // Owner read, write and execute is enough for the program to start the file, since the
        // tests and the host run as the same user; File.SetUnixFileMode throws on Windows, so the
        // class runs on Unix-like systems only.
        File.SetUnixFileMode(binary, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Overriding this one setting routes every playbook run the program starts, from deploy to
        // uninstall, through the wrapper and thus into the log.
        Host = new TestHost(new() { ["AdvancedSettings:AnsiblePlaybookBinaryPath"] = binary });
        await Host.StartAsync();

        // Done after StartAsync because the user is written through the started host; the returned
        // id is kept for the sessions' claims.
        UserId = await Host.AddAdminUserAsync("operator", "Operator-Pass-1", "operator@example.test");
    }

    /// <summary>Until disposed, the stand-in reports these hosts unreachable.</summary>
    public IDisposable Unreachable(params string[] hosts)
    {
        // Overwrites any earlier list rather than adding to it, so two overlapping calls do not
        // combine: the later list wins, and the first dispose deletes the file for both.
        File.WriteAllText(UnreachableFile, string.Join(",", hosts));
        // Tests hold the result in a using var, so the named hosts stay unreachable for the rest
        // of the test method and the next test starts with none.
        return new Restore(() => File.Delete(UnreachableFile));
    }

    /// <summary>
    /// Runs the given action on each Dispose call. Here that action is File.Delete, which does not
    /// throw when the file is already gone, so a second dispose is harmless.
    /// </summary>
    private sealed class Restore(Action action) : IDisposable
    {
        public void Dispose() => action();
    }

    /// <summary>The host API keys the latest playbook run was given, by host.</summary>
    public Dictionary<string, string> ApiKeysSentToHosts()
    {
        // Last() picks the newest run, so this must be called right after the run of interest and
        // before any other action starts a playbook. With no log file yet, File.ReadLines throws
        // instead of returning empty.
        var argv = JsonSerializer.Deserialize<List<string>>(File.ReadLines(StubLog).Last())!;
        // The cheap text checks keep only arguments that look like a JSON object and mention the
        // key name; the first one whose parsed root really has that property decides the result.
        foreach (var argument in argv.Where(a => a.StartsWith('{') && a.Contains("hostSpecificSettings")))
        {
            var settings = JsonDocument.Parse(argument).RootElement;
            // The property check is needed because the substring match also accepts an object that
            // only mentions the name inside a value. Each child property is one host:
            // {"hostSpecificSettings":{"pair1.example":{"ApiKey":"k1"}}} becomes pair1.example
            // mapped to k1, and a host object without ApiKey makes GetProperty throw
            // KeyNotFoundException.
            if (settings.TryGetProperty("hostSpecificSettings", out var hosts))
                return hosts.EnumerateObject().ToDictionary(h => h.Name, h => h.Value.GetProperty("ApiKey").GetString()!);
        }
        // No matching argument gives an empty map, so a test indexing it by FQDN then fails with
        // KeyNotFoundException rather than here.
        return [];
    }

    /// <summary>
    /// Taken just before an action so TagsOfRunsAfter can skip the earlier lines: with 12 lines
    /// logged before and 5 runs during the action, Runs returns 12 and TagsOfRunsAfter(12) returns
    /// 5 tag strings.
    /// </summary>
    public int Runs() => File.Exists(StubLog) ? File.ReadLines(StubLog).Count() : 0;

    /// <summary>The tags of each playbook run after the first <paramref name="runs"/>.</summary>
    public List<string> TagsOfRunsAfter(int runs) => File.ReadLines(StubLog).Skip(runs)
        .Select(line => JsonSerializer.Deserialize<List<string>>(line)!)
        .Select(argv => argv[argv.IndexOf("--tags") + 1])
        .ToList();

    /// <summary>The tags of the latest playbook run.</summary>
    public string LastTags()
    {
        // Like ApiKeysSentToHosts this reads only the newest line, so it reflects whichever run
        // the program started last.
        var argv = JsonSerializer.Deserialize<List<string>>(File.ReadLines(StubLog).Last())!;
        // The tags are the argument after "--tags": for ["-i", "inv", "--tags", "uninstall"]
        // IndexOf gives 2 and argv[3] is "uninstall". Without "--tags" IndexOf gives -1, so
        // argv[0] comes back rather than an exception.
        return argv[argv.IndexOf("--tags") + 1];
    }

    /// <summary>
    /// Called once after the last test of the class. The host is disposed before the directory is
    /// deleted, and the recursive delete takes the wrapper, the log and any leftover unreachable
    /// list with it.
    /// </summary>
    public Task DisposeAsync()
    {
        Host.Dispose();
        System.IO.Directory.Delete(Directory, recursive: true);
        return Task.CompletedTask;
    }
}

/// <summary>
/// xUnit builds a new instance for each test but hands every one of them the same fixture, so the
/// host, database and log outlive single tests; tests within one class do not run in parallel by
/// default, which the Runs counts rely on.
/// </summary>
public class ClustersTests(ClustersFixture fixture) : IClassFixture<ClustersFixture>
{
    /// <summary>
    /// A scope whose signed-in user is the operator, as the cookie sign-in leaves it; controllers
    /// get the same HttpContext.
    /// </summary>
    private sealed class Session : IAsyncDisposable
    {
        /// <summary>
        /// The session's own scope: the HttpContext accessor it may sign in and the Db the test
        /// queries both come from here, never from the controllers' scopes.
        /// </summary>
        public AsyncServiceScope Scope { get; }
        public IServiceProvider Services => Scope.ServiceProvider;
        /// <summary>
        /// Resolved from Scope, so repeated reads give the same scoped context. Controllers get
        /// contexts of their own, so entities loaded here can go stale after an action; the tests
        /// reread through LoadAsync instead of this context.
        /// </summary>
        public BrameRixContext Db => Services.GetRequiredService<BrameRixContext>();
        /// <summary>
        /// One HttpContext shared by the accessor and by every controller the session creates, so
        /// both see the same User.
        /// </summary>
        private readonly HttpContext _httpContext;

        /// <remarks>
        /// Only the test method itself opens a signed-in session: setting the accessor's HttpContext
        /// clears the one an enclosing flow had set.
        /// </remarks>
        public Session(ClustersFixture fixture, bool signIn = true)
        {
            _fixture = fixture;
            Scope = fixture.Host.Scope();
            // The context carries only the "Id" claim. The identity's authentication type string
            // is non-empty, which makes Identity.IsAuthenticated true, as a cookie sign-in would
            // leave it.
            _httpContext = new DefaultHttpContext
            {
                RequestServices = Scope.ServiceProvider,
                User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Id", fixture.UserId.ToString())], "BrameRixAuth"))
            };
            // DeployAsync and LoadAsync pass false, because they are called from tests whose own
            // signed-in session may already be set on the accessor.
            if (signIn)
                Services.GetRequiredService<IHttpContextAccessor>().HttpContext = _httpContext;
        }

        /// <summary>
        /// Kept so Controller&lt;T&gt; can open further scopes on the same host.
        /// </summary>
        private readonly ClustersFixture _fixture;
        /// <summary>
        /// Every scope handed to a controller is collected here and disposed with the session, not
        /// when the controller goes out of use.
        /// </summary>
        private readonly List<AsyncServiceScope> _requestScopes = [];

        /// <summary>A controller in a scope of its own, as each request gets one.</summary>
        public T Controller<T>() where T : ControllerBase
        {
            // A new scope per controller means each action gets fresh scoped services, such as its
            // own database context, as a separate HTTP request would.
            var scope = _fixture.Host.Scope();
            _requestScopes.Add(scope);
            // Constructor parameters are resolved from that scope. No MVC pipeline runs around the
            // action, so action filters and model validation are skipped: the capability filter is
            // exercised separately in RunCapabilityFilterAsync and DTO validation through
            // Validator.
            var controller = ActivatorUtilities.CreateInstance<T>(scope.ServiceProvider);
            // Without a ControllerContext the controller's HttpContext and User would be null;
            // this gives it the same context as the accessor.
            controller.ControllerContext = new ControllerContext { HttpContext = _httpContext };
            return controller;
        }

        /// <summary>
        /// Each read creates a new controller in a new scope, so two calls through session.Clusters
        /// never share a database context.
        /// </summary>
        public ClustersController Clusters => Controller<ClustersController>();
        public ConfGroupsController ConfGroups => Controller<ConfGroupsController>();

        /// <summary>
        /// Request scopes are disposed first and the session scope last.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            foreach (var scope in _requestScopes)
                await scope.DisposeAsync();
            await Scope.DisposeAsync();
        }
    }

    /// <summary>
    /// IsAssignableFrom accepts OkObjectResult, BadRequestObjectResult and the other ObjectResult
    /// types, which carry their status code; a plain ObjectResult with none set is taken as 200.
    /// The value must be exactly ApiResponse&lt;T&gt;, so tests pick T per reply: refusals such as
    /// a missing SSH password come back as ApiResponse&lt;string&gt; and are read with
    /// Reply&lt;string&gt;.
    /// </summary>
    private static (int Status, ApiResponse<T> Body) Reply<T>(ActionResult result)
    {
        var objectResult = Assert.IsAssignableFrom<ObjectResult>(result);
        return (objectResult.StatusCode ?? 200, Assert.IsType<ApiResponse<T>>(objectResult.Value));
    }

    /// <summary>
    /// ActionResult&lt;T&gt;.Result is set only when the action returned an ActionResult; if it
    /// returned a bare T, Result is null, the ! hides that, and the assertion in the other overload
    /// fails on null.
    /// </summary>
    private static (int Status, ApiResponse<T> Body) Reply<T>(ActionResult<T> result) => Reply<T>(result.Result!);

    /// <summary>
    /// One IDS instance with two interfaces, eth0 monitored and lo not; the instance name can be
    /// set so a test can give a host a second, differently named instance.
    /// </summary>
    private static HostInputDto NewHost(string fqdn, string instance = "ids1") => new()
    {
        FQDN = fqdn,
        ServicesInstances =
        [
            new HostServiceInstanceInputDto
            {
                Name = instance,
                TargetSoftwareName = "Suricata",
                TargetSoftwareType = SoftwareType.IDS,
                Interfaces = [new HostInterfaceInputDto { Name = "eth0", IsMonitored = true }, new HostInterfaceInputDto { Name = "lo" }]
            }
        ]
    };

    /// <summary>
    /// A fresh deployment with three capabilities, password SSH credentials and one IDS target
    /// software; every FQDN becomes a host, and duplicates are kept, which the model validation
    /// test relies on. No target software settings are set, so a deploy of this input alone is
    /// refused until WithIdsProfileAsync adds them.
    /// </summary>
    private static NewClusterInputDto NewCluster(string name, params string[] fqdns) => new()
    {
        Name = name,
        DeploymentType = DeploymentType.Fresh,
        Capabilities = new ClusterCapabilitiesInputDto { ServiceControl = true, PackageManagement = true, ConfigurationManagement = true },
        SSHUserAccount = "bramerix",
        SSHPassword = "ssh-pass",
        TargetSoftwares =
        [
            new TargetSoftwareInputDto { Name = "Suricata", MajorVersion = "7", Version = "7.0.10", Type = SoftwareType.IDS, Repository = RepositoryType.OSDefault }
        ],
        Hosts = fqdns.Select(f => NewHost(f)).ToList(),
    };

    /// <summary>
    /// What DeployNewClusterAsync does after its licence and input checks: the setup (host API keys,
    /// settings, SSH key pair), the deploy playbook, then the cluster, its Default group, the
    /// successful hosts with their instances, and conf set 1 with the setup's attributes.
    /// </summary>
    private async Task<Cluster> DeployAsync(NewClusterInputDto input)
    {
        // Not signed in, so calling this from within a test does not replace the HttpContext the
        // test's own session set on the accessor.
        await using var session = new Session(fixture, signIn: false);
        var services = session.Services;
        var db = session.Db;
        // Adds the settings to the input before the setup reads it, and returns the profile the
        // stored cluster is linked to.
        var profile = await WithIdsProfileAsync(db, input);
        // Set on the input before both the setup and the playbook run read it, as the
        // unreachable-host test does by hand.
        input.DeploymentStage = DeploymentStage.Deployment;

        // The setup method is called on the concrete service type, so the registered
        // IClusterService must be a ClusterService or this cast throws InvalidCastException.
        var clusterService = (ClusterService)services.GetRequiredService<IClusterService>();
        // Besides the settings, key pair and conf attributes it returns, the setup gives each
        // input host its ApiKey, which the loop below copies onto the stored host and which the
        // two-host test compares with what the playbook received.
        var setup = await clusterService.PrepareNewClusterSetupAsync(input, false);
        // Passing ErrorSummary as the message makes a failed setup report the program's own
        // reason.
        Assert.True(setup.Success, setup.ErrorSummary);
        // This run goes through the wrapper, adds one line to the log, and returns per-host
        // results whose facts feed the stored hosts.
        var run = await services.GetRequiredService<IAnsiblePlaybookService>().DeployNewClusterAsync(
            input, setup.Data.targetSoftwareSettings, setup.Data.keyPair.PublicKey, setup.Data.keyPair.PrivateKey);
        Assert.True(run.Success, run.ErrorSummary);

        var encryption = services.GetRequiredService<IEncryptionService>();
        // One timestamp for every row so created and updated times agree across the cluster, its
        // group, hosts, instances and conf set.
        var now = DateTime.UtcNow;
        // The key pair is stored encrypted with the program's encryption service, so the trust
        // test can compare ciphertexts and the two-host test can decrypt the public key.
        var cluster = new Cluster
        {
            Name = input.Name,
            DeploymentType = input.DeploymentType,
            Capabilities = input.Capabilities.ToEntity(input.DeploymentType),
            TargetSoftwares = input.TargetSoftwares.ToEntity(),
            ConfigurationProfiles = [profile],
            SSHUserAccount = input.SSHUserAccount,
            SSHPort = input.SSHPort,
            EncryptedPublicKey = encryption.Encrypt(setup.Data.keyPair.PublicKey),
            EncryptedPrivateKey = encryption.Encrypt(setup.Data.keyPair.PrivateKey),
            CreatedAt = now,
            UpdatedAt = now,
            Settings = new ClusterSettings { RulesManagement = new RulesManagementSettings { AutoRegisterRulesInConfig = false } },
        };
        // The group is named Default, the name the conf group tests use to find it and that the
        // delete action refuses to remove.
        var group = new ConfGroup { Name = "Default", Description = "Default hosts config group", Cluster = cluster, CreatedAt = now, UpdatedAt = now };
        // Adding the cluster and group lets the context track the graph; hosts and instances are
        // attached through their navigations and added below.
        db.AddRange(cluster, group);
        // Only hosts the run reports successful are stored. Single throws when an FQDN appears
        // twice in the input or not at all, so every deployed FQDN must match exactly one input
        // host.
        foreach (var deployed in run.Data!.GetSuccessfulHosts())
        {
            var hostInput = input.Hosts.Single(h => h.FQDN == deployed.FQDN);
            // Distribution and interfaces come from the facts the run reported, not from the
            // input; the two-host test expects ["lo", "eth0"] from them.
            var host = new Host
            {
                Name = deployed.FQDN,
                FQDN = deployed.FQDN,
                ApiKey = hostInput.ApiKey,
                Distribution = deployed.Facts.Distribution,
                NetworkInterfaces = deployed.Facts.Interfaces,
                ConfGroup = group,
                CreatedAt = now,
                UpdatedAt = now,
            };
            db.Add(host);
            // NewHost always fills ServicesInstances, so the ! holds for inputs built by this
            // class.
            foreach (var instanceInput in hostInput.ServicesInstances!)
            {
                var instance = instanceInput.ToEntity();
                // Instances start inactive both as configured and as observed; the service tests
                // assert the change to active after a start.
                instance.ConfiguredServiceStatus = instance.ActualServiceStatus = "inactive";
                // The chained assignment gives uptime, creation and update the same timestamp.
                instance.Uptime = instance.CreatedAt = instance.UpdatedAt = now;
                instance.Host = host;
                db.Add(instance);
            }
        }
        // Version 1 is the set that reverts target and that the two-host test expects as the
        // group's only set after deploy.
        var confSet = new ConfSet { Version = 1, Notes = "Initial Configuration.", CreatedBy = "operator", CreatedAt = now, ConfGroup = group };
        db.Add(confSet);
        var attributes = services.GetRequiredService<IConfAttributeService>();
        // Attributes are created against the still unsaved conf set, one call per setup attribute,
        // and each result must succeed.
        foreach (var attribute in setup.Data.confAttributes)
            Assert.True((await attributes.CreateConfAttributeAsync(attribute.Key, attribute.Value, attribute.ConfigurationProfile.Id, confSet, true)).Success);
        // One SaveChangesAsync writes the cluster, group, hosts, instances, conf set and
        // attributes together and fills in their ids.
        await db.SaveChangesAsync();
        // The returned entity carries the generated Id; tests use only that and reload everything
        // else through LoadAsync.
        return cluster;
    }

    /// <summary>The deploy step's settings: the seeded "IDS" profile for Suricata, one custom setting.</summary>
    private static async Task<ConfigurationProfile> WithIdsProfileAsync(BrameRixContext db, NewClusterInputDto input)
    {
        // Ordering by Id makes the oldest profile named "IDS" win. The profile-upgrade test adds a
        // newer profile with the same name and target software, and this keeps later deployments
        // on the seeded one whatever order the tests run in.
        var profile = await db.ConfigurationProfiles.OrderBy(p => p.Id).FirstAsync(p => p.TargetSoftware == "Suricata" && p.Name == "IDS");
        // One custom setting on top of the profile: the view test finds it in conf set 1 and the
        // upgrade test checks that it survives the profile change.
        input.TargetSoftwareSettings =
        [
            new TargetSoftwareSettings { TargetSoftwareName = "Suricata", configurationProfile = new ConfigurationProfileReferenceInputDto { Id = profile.Id, Name = profile.Name }, CustomSettings = new Dictionary<string, string> { ["Suricata_HOME_NET"] = "10.10.0.0/16" } }
        ];
        // The profile itself is returned so DeployAsync can link the cluster to it.
        return profile;
    }

    /// <summary>
    /// Reads through a new scope with AsNoTracking, so each call materializes new objects from what
    /// the database now holds, including changes the controllers' own contexts committed.
    /// SingleAsync throws when the cluster does not exist.
    /// </summary>
    private async Task<Cluster> LoadAsync(long clusterId)
    {
        await using var session = new Session(fixture, signIn: false);
        return await session.Db.Clusters.AsNoTracking()
            .Include(c => c.ConfigurationProfiles)
            .Include(c => c.ConfGroups).ThenInclude(g => g.Hosts).ThenInclude(h => h.ServicesInstances)
            .Include(c => c.ConfGroups).ThenInclude(g => g.ConfSets)
            .SingleAsync(c => c.Id == clusterId);
    }

    /// <summary>
    /// Hosts from every group, ordered by FQDN, so index 0 is always the first name: for
    /// grp1.example and grp2.example, [0] is grp1.example.
    /// </summary>
    private static List<Host> HostsOf(Cluster cluster) => cluster.ConfGroups.SelectMany(g => g.Hosts).OrderBy(h => h.FQDN).ToList();

    // J9 ------------------------------------------------------------------------------------------

    [Fact]
    public async Task J9_ViewClustersAClusterItsConfSetAndTheRuleRegistrationSnippet()
    {
        // Two hosts, so the group, the snippet and the version flag each have more than one host
        // to cover.
        var stored = await DeployAsync(NewCluster("view", "view1.example", "view2.example"));
        await using var session = new Session(fixture);

        var (listStatus, list) = Reply<List<ClusterOutputDto>>(await session.Clusters.GetClustersAsync());
        Assert.Equal(200, listStatus);
        Assert.Contains(list.Data!, c => c.Id == stored.Id && c.Name == "view");
        // Both hosts offer 7.0.11 as their latest, one of them also an older version.
        var hosts = await session.Db.Hosts.Where(h => h.FQDN.StartsWith("view")).OrderBy(h => h.FQDN).ToListAsync();
        hosts[0].ServicesVersion = [new ServiceVersion { Name = "Suricata", Version = "7.0.10", AvailableVersions = ["7.0.10", "7.0.11"] }];
        hosts[1].ServicesVersion = [new ServiceVersion { Name = "Suricata", Version = "7.0.10", AvailableVersions = ["7.0.11"] }];
        // Saved through the session's context, which the controller's scope does not share, so
        // GetClusterAsync reads these versions from the database.
        await session.Db.SaveChangesAsync();

        // Both hosts now list 7.0.11 as their newest available version, although only one of them
        // also lists 7.0.10.
        var (status, one) = Reply<ClusterOutputDto>(await session.Clusters.GetClusterAsync(stored.Id));
        Assert.Equal(200, status);
        Assert.True(one.Data!.TargetSoftwares!.Single(t => t.Name == "Suricata").AllHostsReportingSameLatestVersion);
        var group = Assert.Single(one.Data!.ConfGroups!);
        Assert.Equal(["view1.example", "view2.example"], group.Hosts!.Select(h => h.FQDN).Order());
        var confSet = Assert.Single(group.ConfSets!);
        // The cluster view leaves a conf set's attributes out; they are fetched through
        // ConfSetsController below.
        Assert.Null(confSet.ConfAttributes);

        var (setStatus, set) = Reply<ConfSetOutputDto>(await session.Controller<ConfSetsController>().GetConfSetAsync(confSet.Id));
        Assert.Equal(200, setStatus);
        Assert.Contains(set.Data!.ConfAttributes!, a => a.Key == "Suricata_HOME_NET" && a.Value == "10.10.0.0/16");

        var (snippetStatus, snippet) = Reply<List<RulesRegistrationInstanceStatusDto>>(await session.Clusters.GetRulesRegistrationSnippetAsync(stored.Id));
        Assert.Equal(200, snippetStatus);
        // Two hosts with one instance each give two entries.
        Assert.Equal(2, snippet.Data!.Count);
    }

    // J10 -----------------------------------------------------------------------------------------

    [Fact]
    public async Task J10_OptionsAreOfferedButValidatingOrDeployingANewClusterIsRefusedByTheLicenceLimit()
    {
        // Signed in, as the cookie sign-in would leave it; all these actions run as the operator.
        await using var session = new Session(fixture);
        var (optionsStatus, options) = Reply<BuiltInTargetSoftwarePackagesOutputDto>(session.Clusters.GetBuiltInTargetSoftwarePackages());
        Assert.Equal(200, optionsStatus);
        Assert.Contains(options.Data!.Packages, p => p.SoftwareName == "Suricata" && p.MajorVersion == "7");
        var (profilesStatus, profiles) = Reply<List<ConfigurationProfileOutputDto>>(await session.Clusters.GetConfigurationProfilesAsync());
        Assert.Equal(200, profilesStatus);
        Assert.Contains(profiles.Data!, p => p.Name == "IDS" && p.TargetSoftware == "Suricata");

        // Validation is given an input without target software settings and still gets the licence
        // refusal.
        var (validateStatus, validate) = Reply<ClusterTaskOutputDto>(await session.Clusters.ValidateNewCluster(NewCluster("unlicensed", "new1.example", "new2.example")));
        var deployInput = NewCluster("unlicensed", "new1.example", "new2.example");
        // The deploy input gets its settings first, so its 403 comes from the licence and not from
        // the missing-settings 400 that J10_NewClusterRequestChecks receives.
        await WithIdsProfileAsync(session.Db, deployInput);
        var (deployStatus, deploy) = Reply<ClusterTaskOutputDto>(await session.Clusters.DeployNewCluster(deployInput));

        Assert.Equal((403, ResponseStatus.LicenseLimitReached), (validateStatus, validate.StatusCode));
        Assert.Equal((403, ResponseStatus.LicenseLimitReached), (deployStatus, deploy.StatusCode));
        // No licence key is made, so the cluster limit in the message is 0.
        Assert.Equal("You will exceed the license limit of 0 of allowed number of clusters.", deploy.ErrorSummary);
        // Nothing was stored for the refused cluster, neither the cluster nor any of its hosts.
        Assert.False(await session.Db.Clusters.AnyAsync(c => c.Name == "unlicensed"));
        Assert.False(await session.Db.Hosts.AnyAsync(h => h.FQDN == "new1.example"));
    }

    [Fact]
    public async Task J10_TwoHostDeploymentGivesEachHostItsOwnApiKeyWhichThePlaybookReceivesAndTheDatabaseKeeps()
    {
        var stored = await DeployAsync(NewCluster("two-hosts", "pair1.example", "pair2.example"));

        // Read straight after DeployAsync, while the deploy run is still the newest log line.
        var sent = fixture.ApiKeysSentToHosts();
        var cluster = await LoadAsync(stored.Id);
        var hosts = HostsOf(cluster);
        Assert.Equal(["pair1.example", "pair2.example"], hosts.Select(h => h.FQDN));
        Assert.All(hosts, h =>
        {
            // 43 standard base64 characters and one '=' are the encoding of 32 bytes: 30 bytes
            // make 40 characters, the last 2 bytes make 3 more plus one padding '=', 44 in all.
            Assert.Matches("^[A-Za-z0-9+/]{43}=$", h.ApiKey);
            Assert.Equal(sent[h.FQDN], h.ApiKey);
            Assert.Equal("ids1", Assert.Single(h.ServicesInstances).Name);
            // Both hosts report lo and eth0 in their facts, in that order.
            Assert.Equal(["lo", "eth0"], h.NetworkInterfaces);
        });
        // Distinct keys show the setup made one key per host and not one per cluster.
        Assert.NotEqual(hosts[0].ApiKey, hosts[1].ApiKey);
        Assert.Equal(1, Assert.Single(Assert.Single(cluster.ConfGroups).ConfSets).Version);
        await using var session = new Session(fixture);
        // Decrypting the stored public key must give key text in the OpenSSH public key format,
        // which begins with its key type such as ssh-ed25519.
        Assert.StartsWith("ssh-", session.Services.GetRequiredService<IEncryptionService>().Decrypt(cluster.EncryptedPublicKey));
    }

    [Fact]
    public async Task J10_DeployRunWithAnUnreachableHostFailsBeforeAnyClusterIsStored()
    {
        // The steps of DeployAsync are run by hand up to the playbook run, so the test can see the
        // failure before anything would be stored.
        await using var session = new Session(fixture);
        var input = NewCluster("half-made", "half1.example", "half2.example");
        input.DeploymentStage = DeploymentStage.Deployment;
        await WithIdsProfileAsync(session.Db, input);
        var clusterService = (ClusterService)session.Services.GetRequiredService<IClusterService>();
        var setup = await clusterService.PrepareNewClusterSetupAsync(input, false);

        // Set after the setup and before the run, so only the playbook run sees the host as
        // unreachable.
        using var down = fixture.Unreachable("half2.example");
        var run = await session.Services.GetRequiredService<IAnsiblePlaybookService>().DeployNewClusterAsync(
            input, setup.Data.targetSoftwareSettings, setup.Data.keyPair.PublicKey, setup.Data.keyPair.PrivateKey);
        // The failed run is turned into the reply the deploy action would give, with the summary
        // text as its prefix.
        var failed = run.ToFailedAnsibleOperationResponse("New cluster deployment failed");

        Assert.False(failed.Success);
        Assert.Equal(ResponseStatus.PlaybookExecutionFailed, failed.StatusCode);
        // Exactly one structured error, naming only the host the script reported unreachable.
        Assert.Equal("half2.example", Assert.Single(failed.StructuredErrors!).Host);
        // Neither the setup nor the failed run left a cluster or host row behind.
        Assert.False(await session.Db.Clusters.AnyAsync(c => c.Name == "half-made"));
        Assert.False(await session.Db.Hosts.AnyAsync(h => h.FQDN == "half1.example"));
    }

    [Fact]
    public async Task J10_NewClusterRequestChecks()
    {
        await using var session = new Session(fixture);
        var noCredentials = NewCluster("checks", "chk1.example");
        // A password of one space is treated as no password at all.
        noCredentials.SSHPassword = " ";
        var suricata6 = NewCluster("checks", "chk1.example");
        suricata6.TargetSoftwares.Single().Version = "6.0.15";
        suricata6.TargetSoftwares.Single().MajorVersion = "6";
        var noSettings = NewCluster("checks", "chk1.example");

        // The two validation refusals carry ApiResponse<string>, while the deploy refusal below
        // carries ApiResponse<ClusterTaskOutputDto>, so the Reply types differ.
        var credentials = Reply<string>(await session.Clusters.ValidateNewCluster(noCredentials));
        var version = Reply<string>(await session.Clusters.ValidateNewCluster(suricata6));
        var settings = Reply<ClusterTaskOutputDto>(await session.Clusters.DeployNewCluster(noSettings));

        Assert.Equal((400, "Please provide either sshPassword or sshPrivateKey"), (credentials.Status, credentials.Body.ErrorSummary));
        Assert.Equal((400, "Suricata 6.x is no longer supported, please use Suricata 7 or newer."), (version.Status, version.Body.ErrorSummary));
        Assert.Equal((400, "targetSoftwareSettings is required."), (settings.Status, settings.Body.ErrorSummary));
    }

    [Fact]
    public void J10_DuplicateHostsInANewClusterRequestFailModelValidation()
    {
        // The same FQDN twice; NewCluster keeps both.
        var input = NewCluster("dup", "same.example", "same.example");
        var results = new List<ValidationResult>();

        // Validator is called directly because controllers here are made without the MVC pipeline,
        // which would otherwise validate the DTO before the action runs; validateAllProperties
        // also checks attributes beyond Required.
        Assert.False(Validator.TryValidateObject(input, new ValidationContext(input), results, validateAllProperties: true));
        // The message names the repeated FQDN once.
        Assert.Contains(results, r => r.ErrorMessage == "duplicate hosts sent: same.example");
    }

    // J11 -----------------------------------------------------------------------------------------

    [Fact]
    public async Task J11_ValidatingOrAddingAThirdHostIsRefusedByTheLicenceLimit()
    {
        var stored = await DeployAsync(NewCluster("grow", "grow1.example", "grow2.example"));
        await using var session = new Session(fixture);
        var groupId = (await LoadAsync(stored.Id)).ConfGroups.Single().Id;
        // A new DTO on each call, so nothing one action does to its input can reach the next.
        AddNewHostsToClusterDto Third() => new() { ConfGroupId = groupId, SSHPassword = "ssh-pass", Hosts = [NewHost("grow3.example")] };

        var validate = Reply<ClusterTaskOutputDto>(await session.Clusters.ValidateNewHosts(stored.Id, Third()));
        var add = Reply<ClusterTaskOutputDto>(await session.Clusters.AddHostsToCluster(stored.Id, Third()));
        // Without SSH credentials the refusal carries ApiResponse<string> and a 400.
        var noCredentials = Reply<string>(await session.Clusters.AddHostsToCluster(stored.Id, new AddNewHostsToClusterDto { ConfGroupId = groupId, Hosts = [NewHost("grow3.example")] }));

        Assert.Equal((403, ResponseStatus.LicenseLimitReached), (validate.Status, validate.Body.StatusCode));
        // The host limit in the message is 0, as no licence key is made.
        Assert.Equal((403, "You will exceed the license limit of allowed number of IDS Hosts of 0."), (add.Status, add.Body.ErrorSummary));
        Assert.Equal(400, noCredentials.Status);
        // None of the three refused calls stored a host.
        Assert.Equal(2, HostsOf(await LoadAsync(stored.Id)).Count);
    }

    // J12 -----------------------------------------------------------------------------------------

    [Fact]
    public async Task J12_RemovingAHostUninstallsItAndDeletesItsRows()
    {
        var stored = await DeployAsync(NewCluster("shrink", "shrink1.example", "shrink2.example", "shrink3.example"));
        await using var session = new Session(fixture);

        // Only the FQDN is needed to name the host to remove.
        var (status, reply) = Reply<ClusterTaskOutputDto>(await session.Clusters.RemoveHostsFromCluster(stored.Id,
            new RemoveHostsFromClusterDto { Hosts = [new HostInputDto { FQDN = "shrink3.example" }] }));

        Assert.Equal(200, status);
        Assert.Equal("shrink3.example", Assert.Single(reply.Data!.HostsStatus).FQDN);
        // The removal ran the uninstall tag against the host before its rows went.
        Assert.Equal("uninstall", fixture.LastTags());
        Assert.Equal(["shrink1.example", "shrink2.example"], HostsOf(await LoadAsync(stored.Id)).Select(h => h.FQDN));
        // The host's service instances are deleted as well, not just the host.
        Assert.False(await session.Db.HostServiceInstances.AnyAsync(i => i.Host.FQDN == "shrink3.example"));
    }

    [Fact]
    public async Task J12_AnUnreachableHostIsKeptUnlessItsRemovalIsForced()
    {
        // Two hosts, so the refused removal can be seen to leave both in place.
        var stored = await DeployAsync(NewCluster("shrink-down", "keep.example", "gone.example"));
        await using var session = new Session(fixture);
        // Stays in force for both removal calls below.
        using var down = fixture.Unreachable("gone.example");
        // The same host each time; only the force flag differs.
        RemoveHostsFromClusterDto Remove(bool force) => new() { Hosts = [new HostInputDto { FQDN = "gone.example" }], ForceRemoveUnresponsiveHosts = force };

        var refused = Reply<ClusterTaskOutputDto>(await session.Clusters.RemoveHostsFromCluster(stored.Id, Remove(false)));
        // The failed uninstall run is reported as a 400 with PlaybookExecutionFailed, and no row
        // is deleted.
        Assert.Equal((400, ResponseStatus.PlaybookExecutionFailed), (refused.Status, refused.Body.StatusCode));
        Assert.StartsWith("Failed to remove hosts from cluster", refused.Body.ErrorSummary);
        Assert.Equal(2, HostsOf(await LoadAsync(stored.Id)).Count);

        // With force set, the same failed run no longer stops the removal, and only the reachable
        // host is left.
        var forced = Reply<ClusterTaskOutputDto>(await session.Clusters.RemoveHostsFromCluster(stored.Id, Remove(true)));
        Assert.Equal(200, forced.Status);
        Assert.Equal(["keep.example"], HostsOf(await LoadAsync(stored.Id)).Select(h => h.FQDN));
    }

    [Fact]
    public async Task J12_HostsOfAnotherClusterOrAnUnknownClusterAreNotFound()
    {
        var stored = await DeployAsync(NewCluster("shrink-other", "mine.example"));
        await using var session = new Session(fixture);

        var foreign = Reply<ClusterTaskOutputDto>(await session.Clusters.RemoveHostsFromCluster(stored.Id,
            new RemoveHostsFromClusterDto { Hosts = [new HostInputDto { FQDN = "elsewhere.example" }] }));
        // long.MaxValue serves as a cluster id no stored cluster has.
        var unknown = Reply<ClusterTaskOutputDto>(await session.Clusters.RemoveHostsFromCluster(long.MaxValue,
            new RemoveHostsFromClusterDto { Hosts = [new HostInputDto { FQDN = "mine.example" }] }));

        // An FQDN unknown to the cluster and an unknown cluster both give 404, with different
        // messages.
        Assert.Equal((404, "Host(s) not found in the provided cluster."), (foreign.Status, foreign.Body.ErrorSummary));
        Assert.Equal((404, "Cluster not found."), (unknown.Status, unknown.Body.ErrorSummary));
        // The cluster's own host is untouched by both refused calls.
        Assert.Single(HostsOf(await LoadAsync(stored.Id)));
    }

    // J13 -----------------------------------------------------------------------------------------

    [Fact]
    public async Task J13_UninstallingAClusterRemovesItsHostsThenDeletesIt()
    {
        var stored = await DeployAsync(NewCluster("gone", "gone1.example", "gone2.example"));
        await using var session = new Session(fixture);

        // Default options for the uninstall.
        var (status, _) = Reply<ClusterTaskOutputDto>(await session.Clusters.UninstallCluster(stored.Id, new UninstallClusterInputDto()));

        Assert.Equal(200, status);
        // The last playbook run used the uninstall tag.
        Assert.Equal("uninstall", fixture.LastTags());
        Assert.False(await session.Db.Clusters.AnyAsync(c => c.Id == stored.Id));
        Assert.False(await session.Db.Hosts.AnyAsync(h => h.FQDN.StartsWith("gone")));
        // Groups are deleted along with the cluster and its hosts.
        Assert.False(await session.Db.ConfGroups.AnyAsync(g => g.Cluster.Id == stored.Id));
    }

    [Fact]
    public async Task J13_AClusterWithAnUnreachableHostIsNotDeleted()
    {
        var stored = await DeployAsync(NewCluster("stays", "stays1.example", "stays2.example"));
        await using var session = new Session(fixture);
        // One of the two hosts fails the uninstall run.
        using var down = fixture.Unreachable("stays2.example");

        var (status, reply) = Reply<ClusterTaskOutputDto>(await session.Clusters.UninstallCluster(stored.Id, new UninstallClusterInputDto()));

        // The failed run makes the whole uninstall a 400, and both hosts are still stored.
        Assert.Equal(400, status);
        Assert.StartsWith("Cluster uninstallation failed", reply.ErrorSummary);
        Assert.Equal(2, HostsOf(await LoadAsync(stored.Id)).Count);
    }

    // J14 -----------------------------------------------------------------------------------------

    private static UpdateConfGroupSettingsInputDto Settings(string json, string notes) => new()
    {
        ChangedTargetSoftwaresSettings = JsonDocument.Parse(json).RootElement,
        Notes = notes
    };

    /// <summary>
    /// Builds a push request naming hosts only by FQDN.
    /// </summary>
    private static UpdateHostsConfigDto Push(params string[] fqdns) => new() { Hosts = fqdns.Select(f => new HostInputDto { FQDN = f }).ToList() };

    [Fact]
    public async Task J14_ChangedSettingsFlagTheHostsAndPushingThemClearsTheFlags()
    {
        var stored = await DeployAsync(NewCluster("push", "push1.example", "push2.example"));
        await using var session = new Session(fixture);
        var group = (await LoadAsync(stored.Id)).ConfGroups.Single();

        // Two keys in one change: a new network range and a "no" for a key whose name extends
        // another key's name.
        var (changeStatus, _) = Reply<bool>(await session.ConfGroups.UpdateConfGroupSettings(group.Id,
            Settings("""{"Suricata_HOME_NET": "10.20.0.0/16", "Suricata_outputs_evelog_types_alert_payloadprintable": "no"}""", "narrower home net")));
        Assert.Equal(200, changeStatus);
        // A settings change marks every host of the group as needing its configuration pushed.
        Assert.All(HostsOf(await LoadAsync(stored.Id)), h => Assert.True(h.NeedsConfigUpdate));

        // Counted before the push, so the first run after this count is the push's own run.
        var runs = fixture.Runs();
        var (pushStatus, pushed) = Reply<ClusterTaskOutputDto>(await session.Clusters.UpdateHostsConfigAsync(stored.Id, Push("push1.example", "push2.example")));

        Assert.Equal(200, pushStatus);
        Assert.All(pushed.Data!.HostsStatus, h => Assert.True(h.Success));
        // The push ran with the configure tag.
        Assert.Equal("configure", fixture.TagsOfRunsAfter(runs)[0]);
        // The push run's own argument list. The checks below match its JSON arguments as raw text,
        // so they expect compact serialization with no spaces around the colon.
        var argv = JsonSerializer.Deserialize<List<string>>(File.ReadLines(fixture.StubLog).Skip(runs).First())!;
        Assert.Contains(argv, a => a.Contains("\"Suricata_HOME_NET\":\"10.20.0.0/16\""));
        // A key that extends another key's name is stored as its own, and the shorter one keeps its value.
        Assert.Contains(argv, a => a.Contains("\"Suricata_outputs_evelog_types_alert_payloadprintable\":false") && a.Contains("\"Suricata_outputs_evelog_types_alert_payload\":true"));
        // A successful push clears every pushed host's flag.
        Assert.All(HostsOf(await LoadAsync(stored.Id)), h => Assert.False(h.NeedsConfigUpdate));
    }

    [Fact]
    public async Task J14_WhenAHostCannotBeReachedTheGroupsHostsStayFlagged()
    {
        var stored = await DeployAsync(NewCluster("push-down", "ok.example", "late.example"));
        await using var session = new Session(fixture);
        var group = (await LoadAsync(stored.Id)).ConfGroups.Single();
        // The change is made while both hosts are reachable, so only the push below meets the
        // unreachable host.
        Assert.Equal(200, Reply<bool>(await session.ConfGroups.UpdateConfGroupSettings(group.Id,
            Settings("""{"Suricata_HTTP_PORTS": "8080"}""", "proxy port"))).Status);
        // Only the host named last is unreachable; the other one succeeds at the SSH level.
        using var down = fixture.Unreachable("late.example");

        var (status, reply) = Reply<ClusterTaskOutputDto>(await session.Clusters.UpdateHostsConfigAsync(stored.Id, Push("ok.example", "late.example")));

        Assert.Equal(400, status);
        // The playbook service fails the run as a whole (PlaybookExecutionFailed), so every host of
        // the group is reported failed and keeps its flag.
        Assert.Equal(ResponseStatus.PlaybookExecutionFailed, reply.StatusCode);
        // The summary names the host, a colon and the SSH connection error.
        Assert.Contains("late.example: Failed to connect to the host via ssh", reply.ErrorSummary);
        Assert.All(HostsOf(await LoadAsync(stored.Id)), h => Assert.True(h.NeedsConfigUpdate));
    }

    [Fact]
    public async Task J14_PushingToAHostOfAnotherClusterIsNotFound()
    {
        var stored = await DeployAsync(NewCluster("push-other", "solo.example"));
        await using var session = new Session(fixture);

        var (status, reply) = Reply<ClusterTaskOutputDto>(await session.Clusters.UpdateHostsConfigAsync(stored.Id, Push("stranger.example")));

        // The message names the unknown FQDN and the cluster by its name.
        Assert.Equal((404, "Host stranger.example not found in Cluster push-other."), (status, reply.ErrorSummary));
    }

    // J15 -----------------------------------------------------------------------------------------

    [Fact]
    public async Task J15_ConfGroupsCreateMoveHostsChangeRevertAndDelete()
    {
        var stored = await DeployAsync(NewCluster("groups", "grp1.example", "grp2.example"));
        await using var session = new Session(fixture);
        var defaultGroup = (await LoadAsync(stored.Id)).ConfGroups.Single();

        // Creation replies with the ConfGroup entity itself as its payload.
        var (createStatus, created) = Reply<ConfGroup>(await session.ConfGroups.CreateConfGroup(
            new CreateConfGroupInputDto { Name = "dmz", Description = "DMZ sensors", ClusterId = stored.Id }));
        Assert.Equal(200, createStatus);
        // Names are compared without regard to case: "DMZ" is refused after "dmz", and the message
        // quotes the name as requested.
        var duplicate = Reply<ConfGroup>(await session.ConfGroups.CreateConfGroup(new CreateConfGroupInputDto { Name = "DMZ", ClusterId = stored.Id }));
        Assert.Equal((400, "Cluster already have a Config Group with the name \"DMZ\", please choose a different name."), (duplicate.Status, duplicate.Body.ErrorSummary));

        // Moves one of the two hosts into the new group.
        Assert.Equal(200, Reply<bool>(await session.ConfGroups.MoveHostsToConfGroup(
            new MoveHostsToConfGroupInputDto { confGroupId = created.Data!.Id, Hosts = [new HostInputDto { FQDN = "grp2.example" }] })).Status);
        var afterMove = await LoadAsync(stored.Id);
        Assert.Equal("dmz", HostsOf(afterMove).Single(h => h.FQDN == "grp2.example").ConfGroup.Name);
        // Ordered by FQDN: grp1, still in Default, is not flagged; grp2, just moved, needs its new
        // group's configuration.
        Assert.Equal([false, true], HostsOf(afterMove).Select(h => h.NeedsConfigUpdate));

        // A change in a custom group flags only its own hosts.
        Assert.Equal(200, Reply<bool>(await session.ConfGroups.UpdateConfGroupSettings(created.Data.Id,
            Settings("""{"Suricata_HOME_NET": "192.168.50.0/24"}""", "dmz range"))).Status);
        // Pushing to grp2 clears its flag, so the next change can be seen to flag it again.
        Assert.Equal(200, Reply<ClusterTaskOutputDto>(await session.Clusters.UpdateHostsConfigAsync(stored.Id, Push("grp2.example"))).Status);
        Assert.Equal(200, Reply<bool>(await session.ConfGroups.UpdateConfGroupSettings(created.Data.Id,
            Settings("""{"Suricata_HOME_NET": "192.168.60.0/24"}""", "dmz range again"))).Status);
        // grp2 is flagged again and grp1 stays clear, so neither dmz change reached the Default
        // group's host.
        Assert.Equal([false, true], HostsOf(await LoadAsync(stored.Id)).Select(h => h.NeedsConfigUpdate));

        // Reverting the Default group to its first conf set makes a new set and flags every host.
        var firstSet = defaultGroup.ConfSets.Single();
        // Reverts to the set DeployAsync stored, version 1, read from the state loaded before any
        // change.
        var (revertStatus, _) = Reply<bool>(await session.ConfGroups.RevertConfGroupSettingsToConfSet(defaultGroup.Id,
            new RevertConfGroupSettingInputDto { ConfSetId = firstSet.Id, Notes = "back to the start" }));
        Assert.Equal(200, revertStatus);
        var reverted = await LoadAsync(stored.Id);
        // The revert adds a new set carrying the given notes rather than reusing the old one.
        Assert.Contains(reverted.ConfGroups.Single(g => g.Name == "Default").ConfSets, cs => cs.Notes == "back to the start");
        Assert.All(HostsOf(reverted), h => Assert.True(h.NeedsConfigUpdate));

        // The group named Default is refused deletion with a 400.
        var keepDefault = Reply<bool>(await session.ConfGroups.DeleteConfGroup(new DeleteConfGroupInputDto { Id = defaultGroup.Id }));
        Assert.Equal((400, "Default Configuration Group can not be deleted."), (keepDefault.Status, keepDefault.Body.ErrorSummary));
        Assert.Equal(200, Reply<bool>(await session.ConfGroups.DeleteConfGroup(new DeleteConfGroupInputDto { Id = created.Data.Id })).Status);
        var afterDelete = await LoadAsync(stored.Id);
        // Only Default is left after the dmz group is deleted.
        Assert.Equal(["Default"], afterDelete.ConfGroups.Select(g => g.Name));
        // Both hosts are still stored, so the host of the deleted group was kept rather than
        // deleted with it.
        Assert.Equal(["grp1.example", "grp2.example"], HostsOf(afterDelete).Select(h => h.FQDN));
    }

    [Fact]
    public async Task J15_RevertingAGroupToASetWithoutALaterProfileKeepsThatProfilesSettings()
    {
        var stored = await DeployAsync(NewCluster("revert-merge", "rm1.example"));
        await using var session = new Session(fixture);
        // The new group's id is taken from the creation payload.
        var dmz = Reply<ConfGroup>(await session.ConfGroups.CreateConfGroup(new CreateConfGroupInputDto { Name = "dmz", ClusterId = stored.Id })).Body.Data!;
        // Gives the group a set of its own, holding only the IDS profile's settings.
        Assert.Equal(200, Reply<bool>(await session.ConfGroups.UpdateConfGroupSettings(dmz.Id, Settings("""{"Suricata_HOME_NET": "192.168.50.0/24"}""", "dmz range"))).Status);
        // The newest set by version is the one made by that change, before the second profile
        // exists.
        var suricataOnly = (await LoadAsync(stored.Id)).ConfGroups.Single(g => g.Id == dmz.Id).ConfSets.MaxBy(cs => cs.Version)!;
        // The cluster gains the log shipper's profile after that set, and the group sets one of its settings.
        var cluster = await session.Db.Clusters.Include(c => c.ConfigurationProfiles).SingleAsync(c => c.Id == stored.Id);
        // The second profile and its target software are added straight through the database, not
        // through an action.
        cluster.ConfigurationProfiles!.Add(await session.Db.ConfigurationProfiles.SingleAsync(p => p.Name == "Send events to ElasticSearch"));
        // The spread copies the existing target softwares into a new list that also holds the log
        // shipper.
        cluster.TargetSoftwares = [.. cluster.TargetSoftwares!, new TargetSoftware { Name = "Filebeat", MajorVersion = "8", Version = "8.17.0", Type = SoftwareType.LogShipper }];
        await session.Db.SaveChangesAsync();
        // This key belongs to the profile just added, so it can be set only now.
        Assert.Equal(200, Reply<bool>(await session.ConfGroups.UpdateConfGroupSettings(dmz.Id, Settings("""{"logshipper_outputHosts": "es1.example:9200"}""", "shipper"))).Status);

        // Reverts to the set from before the log shipper's profile was added.
        Assert.Equal(200, Reply<bool>(await session.ConfGroups.RevertConfGroupSettingsToConfSet(dmz.Id, new RevertConfGroupSettingInputDto { ConfSetId = suricataOnly.Id, Notes = "back" })).Status);

        // The revert makes a new set; the newest by version is the one checked.
        var newest = (await LoadAsync(stored.Id)).ConfGroups.Single(g => g.Id == dmz.Id).ConfSets.MaxBy(cs => cs.Version)!;
        var attributes = await session.Db.ConfAttributes.Where(a => a.ConfSet!.Id == newest.Id).ToListAsync();
        Assert.Contains(attributes, a => a.Key == "Suricata_HOME_NET" && a.Value == "192.168.50.0/24");
        // The reverted set's own value is back, and the later profile's setting, which that set
        // never held, is kept.
        Assert.Contains(attributes, a => a.Key == "logshipper_outputHosts" && a.Value == "es1.example:9200");
    }

    // J16 -----------------------------------------------------------------------------------------

    [Fact]
    public async Task J16_ChangingTheConfigurationProfileSwitchesItAndFlagsTheHosts()
    {
        var stored = await DeployAsync(NewCluster("profile", "prof1.example", "prof2.example"));
        await using var session = new Session(fixture);
        // A seeded profile for the same target software with a different name.
        var nsm = await session.Db.ConfigurationProfiles.SingleAsync(p => p.Name == "IDS + NSM");

        var (status, changed) = Reply<bool>(await session.Clusters.ChangeConfigurationProfileAsync(stored.Id,
            new ChangeConfigurationProfileInputDto { TargetSoftwareName = "Suricata", NewConfigurationProfileId = nsm.Id }));
        // The same change a second time, now to the profile already in use.
        var again = Reply<bool>(await session.Clusters.ChangeConfigurationProfileAsync(stored.Id,
            new ChangeConfigurationProfileInputDto { TargetSoftwareName = "Suricata", NewConfigurationProfileId = nsm.Id }));

        Assert.Equal((200, true), (status, changed.Data));
        var cluster = await LoadAsync(stored.Id);
        // The new profile replaces the old one instead of being added next to it.
        Assert.Equal(["IDS + NSM"], cluster.ConfigurationProfiles.Select(p => p.Name));
        // The change adds one set to the group, after version 1 from the deployment.
        Assert.Equal(2, cluster.ConfGroups.Single().ConfSets.Count);
        // Every host is flagged to receive the new profile's configuration.
        Assert.All(HostsOf(cluster), h => Assert.True(h.NeedsConfigUpdate));
        // Repeating the change is refused with a 400 that names the profile already in use.
        Assert.Equal(400, again.Status);
        Assert.StartsWith("You are already using the configuration profile \"IDS + NSM\"", again.Body.ErrorSummary);
    }

    [Fact]
    public async Task J16_UpgradingTheProfileTakesOnlyANewerVersionOfTheSameProfile()
    {
        var stored = await DeployAsync(NewCluster("upgrade-profile", "upprof1.example"));
        await using var session = new Session(fixture);
        // The same lowest-id choice as WithIdsProfileAsync, so this is the profile the cluster was
        // deployed with, loaded with its attributes.
        var current = await session.Db.ConfigurationProfiles.Include(p => p.ConfAttributes).OrderBy(p => p.Id)
            .FirstAsync(p => p.TargetSoftware == "Suricata" && p.Name == "IDS");
        // A differently named profile, used to show that an upgrade only takes the same name.
        var nsm = await session.Db.ConfigurationProfiles.SingleAsync(p => p.Name == "IDS + NSM");
        // A newer release of the "IDS" profile with one more setting and one other default,
        // stored as the start's seeding stores a profile.
        ConfAttribute Copy(ConfAttribute a, string key, string? value) => new()
        {
            TargetSoftware = a.TargetSoftware, ConfigurationSection = a.ConfigurationSection, ConfigurationSectionOrder = a.ConfigurationSectionOrder,
            ConfigurationSubSection = a.ConfigurationSubSection, ConfigurationSubSectionOrder = a.ConfigurationSubSectionOrder,
            DisplayName = a.DisplayName, DisplayOptions = a.DisplayOptions, Type = a.Type, Key = key,
            Value = value, Order = a.Order, IsDefault = true, IsTemplate = a.IsTemplate
        };
        // Only default attributes are copied into the newer profile.
        var defaults = current.ConfAttributes!.Where(a => a.IsDefault).ToList();
        // The newer profile has the same name and target software as the current one. Its HTTP
        // ports default changes to "80,8080", and it gains a modbus ports setting that copies the
        // HTTP ports attribute's metadata with the value "502".
        var newer = new ConfigurationProfile
        {
            Name = current.Name, TargetSoftware = current.TargetSoftware, Version = "3.9.0", Description = current.Description,
            CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow,
            ConfAttributes = defaults.Select(a => Copy(a, a.Key, a.Key == "Suricata_HTTP_PORTS" ? "80,8080" : a.Value))
                .Append(Copy(defaults.Single(a => a.Key == "Suricata_HTTP_PORTS"), "Suricata_MODBUS_PORTS", "502")).ToList()
        };
        // This profile stays in the shared database after the test; other deployments still pick
        // the seeded one because WithIdsProfileAsync takes the lowest id.
        session.Db.ConfigurationProfiles.Add(newer);
        await session.Db.SaveChangesAsync();
        // Only the target profile id differs between the three calls.
        UpgradeConfigurationProfileInputDto To(long id) => new() { TargetSoftwareName = "Suricata", TargetConfigurationProfileId = id };

        // Upgrading to the profile already in use is refused with a 400.
        var same = Reply<bool>(await session.Clusters.UpgradeConfigurationProfileAsync(stored.Id, To(current.Id)));
        // A profile with another name is refused, and the message quotes both names.
        var other = Reply<bool>(await session.Clusters.UpgradeConfigurationProfileAsync(stored.Id, To(nsm.Id)));
        var (status, upgraded) = Reply<bool>(await session.Clusters.UpgradeConfigurationProfileAsync(stored.Id, To(newer.Id)));

        Assert.Equal(400, same.Status);
        Assert.Equal(400, other.Status);
        Assert.StartsWith("Cannot upgrade configuration profile from \"IDS\" to \"IDS + NSM\"", other.Body.ErrorSummary);
        Assert.Equal((200, true), (status, upgraded.Data));
        var cluster = await LoadAsync(stored.Id);
        // The cluster is now linked only to the newer profile.
        Assert.Equal([newer.Id], cluster.ConfigurationProfiles.Select(p => p.Id));
        Assert.All(HostsOf(cluster), h => Assert.True(h.NeedsConfigUpdate));

        // The newest set after the upgrade, fetched with its attributes through
        // ConfSetsController.
        var after = await session.Controller<ConfSetsController>().GetConfSetAsync(cluster.ConfGroups.Single().ConfSets.MaxBy(cs => cs.Version)!.Id);
        // The new setting arrives with its default; values the cluster's set already held stay.
        var attributes = Reply<ConfSetOutputDto>(after).Body.Data!.ConfAttributes!;
        Assert.Contains(attributes, a => a.Key == "Suricata_MODBUS_PORTS" && a.Value == "502");
        // The old "80" is kept over the newer profile's "80,8080" default.
        Assert.Contains(attributes, a => a.Key == "Suricata_HTTP_PORTS" && a.Value == "80");
        // The custom value given at deployment survives the upgrade.
        Assert.Contains(attributes, a => a.Key == "Suricata_HOME_NET" && a.Value == "10.10.0.0/16");
    }

    // J17 -----------------------------------------------------------------------------------------

    [Fact]
    public async Task J17_InstancesRenameChangeMonitoredInterfacesAndDelete()
    {
        var input = NewCluster("instances", "inst1.example");
        // A second instance with the opposite choice of interfaces: eth0 not monitored, lo
        // monitored.
        input.Hosts.Single().ServicesInstances!.Add(new HostServiceInstanceInputDto
        {
            Name = "ids2", TargetSoftwareName = "Suricata", TargetSoftwareType = SoftwareType.IDS,
            Interfaces = [new HostInterfaceInputDto { Name = "eth0" }, new HostInterfaceInputDto { Name = "lo", IsMonitored = true }]
        });
        // Two instances on a host, as a deployment under an Enterprise licence stores them.
        var stored = await DeployAsync(input);
        await using var session = new Session(fixture);
        // Ordered by Id so index 0 and index 1 name the same two instances at every reload.
        var instances = HostsOf(await LoadAsync(stored.Id)).Single().ServicesInstances.OrderBy(i => i.Id).ToList();

        // The rename replies carry ApiResponse<object>.
        var rename = Reply<object>(await session.Clusters.RenameHostServiceInstanceAsync(stored.Id,
            new RenameHostServiceInstanceInputDto { InstanceId = instances[0].Id, NewName = "edge" }));
        // The clash check ignores case: "EDGE" is refused because another instance on the host is
        // already "edge".
        var clash = Reply<object>(await session.Clusters.RenameHostServiceInstanceAsync(stored.Id,
            new RenameHostServiceInstanceInputDto { InstanceId = instances[1].Id, NewName = "EDGE" }));
        Assert.Equal(200, rename.Status);
        Assert.Equal((400, "Instance name 'EDGE' is already used by another instance on this host. Instance names must be unique per host."), (clash.Status, clash.Body.ErrorSummary));

        // Changes instance 0 from monitoring eth0 to monitoring lo.
        var (interfacesStatus, _) = Reply<bool>(await session.Clusters.ChangeHostsInstancesMonitoredInterfacesAsync(stored.Id,
            new ChangeHostsInstancesMonitoredInterfacesInputDto
            {
                Instances = [new HostServiceInstanceInputDto { Id = instances[0].Id, Interfaces = [new HostInterfaceInputDto { Name = "eth0" }, new HostInterfaceInputDto { Name = "lo", IsMonitored = true }] }]
            }));
        // eth9 is not among the interfaces the host reported, so this change is refused with a
        // 400.
        var unknownInterface = Reply<bool>(await session.Clusters.ChangeHostsInstancesMonitoredInterfacesAsync(stored.Id,
            new ChangeHostsInstancesMonitoredInterfacesInputDto
            {
                Instances = [new HostServiceInstanceInputDto { Id = instances[0].Id, Interfaces = [new HostInterfaceInputDto { Name = "eth9", IsMonitored = true }] }]
            }));
        Assert.Equal(200, interfacesStatus);
        Assert.Equal(400, unknownInterface.Status);

        var afterEdits = HostsOf(await LoadAsync(stored.Id)).Single();
        var edge = afterEdits.ServicesInstances.Single(i => i.Id == instances[0].Id);
        Assert.Equal("edge", edge.Name);
        // After the accepted change only lo is monitored on the renamed instance.
        Assert.Equal(["lo"], edge.Interfaces.Where(i => i.IsMonitored).Select(i => i.Name));
        // Changing monitored interfaces flags the host for a configuration push.
        Assert.True(afterEdits.NeedsConfigUpdate);

        // Deletes the second instance, leaving one.
        var (deleteStatus, _) = Reply<ClusterTaskOutputDto>(await session.Clusters.DeleteHostsServicesInstancesAsync(stored.Id,
            new HostsServicesInstancesActionInputDto { Action = "delete", Instances = [new HostServiceInstanceInputDto { Id = instances[1].Id }] }));
        // Deleting the last remaining instance is refused with a 400, and the message names the
        // host.
        var last = Reply<ClusterTaskOutputDto>(await session.Clusters.DeleteHostsServicesInstancesAsync(stored.Id,
            new HostsServicesInstancesActionInputDto { Action = "delete", Instances = [new HostServiceInstanceInputDto { Id = instances[0].Id }] }));
        Assert.Equal(200, deleteStatus);
        Assert.Equal((400, "You cannot delete all Suricata instances from host inst1.example. At least one instance must remain."), (last.Status, last.Body.ErrorSummary));
        // Only the renamed instance is left.
        Assert.Equal(["edge"], HostsOf(await LoadAsync(stored.Id)).Single().ServicesInstances.Select(i => i.Name));
    }

    [Fact]
    public async Task J17_UpdatingInstancesWithoutChangesSucceedsAndAddingOneMeetsTheLicenceLimit()
    {
        var stored = await DeployAsync(NewCluster("instances-update", "instu1.example"));
        await using var session = new Session(fixture);
        var host = HostsOf(await LoadAsync(stored.Id)).Single();
        // The host's current instances turned back into input DTOs, so sending them unchanged asks
        // for no change.
        var current = host.ServicesInstances.ToInputDto().ToList();
        // The same instances plus one more, which the licence limit refuses.
        var added = current.Append(new HostServiceInstanceInputDto
        {
            Name = "ids2", TargetSoftwareName = "Suricata", TargetSoftwareType = SoftwareType.IDS,
            Interfaces = [new HostInterfaceInputDto { Name = "eth0", IsMonitored = true }]
        }).ToList();

        var (sameStatus, same) = Reply<ClusterTaskOutputDto>(await session.Clusters.UpdateHostsInstancesAsync(stored.Id,
            new UpdateHostsInstancesInputDto { Hosts = [new HostEntry { HostId = host.Id, Instances = current }] }));
        var more = Reply<ClusterTaskOutputDto>(await session.Clusters.UpdateHostsInstancesAsync(stored.Id,
            new UpdateHostsInstancesInputDto { Hosts = [new HostEntry { HostId = host.Id, Instances = added }] }));
        // long.MaxValue serves as a host id no stored host has, giving a 404.
        var unknown = Reply<ClusterTaskOutputDto>(await session.Clusters.UpdateHostsInstancesAsync(stored.Id,
            new UpdateHostsInstancesInputDto { Hosts = [new HostEntry { HostId = long.MaxValue, Instances = current }] }));

        Assert.Equal(200, sameStatus);
        Assert.Equal("No changes needed.", Assert.Single(same.Data!.HostsStatus).Description);
        Assert.Equal((403, ResponseStatus.LicenseLimitReached), (more.Status, more.Body.StatusCode));
        Assert.Equal(404, unknown.Status);
        // The refused addition stored no instance.
        Assert.Single(HostsOf(await LoadAsync(stored.Id)).Single().ServicesInstances);

        // A rename is a change (not "No changes needed"), so it too meets the unlicensed limit.
        current.Single().Name = "renamed";
        var renamed = Reply<ClusterTaskOutputDto>(await session.Clusters.UpdateHostsInstancesAsync(stored.Id,
            new UpdateHostsInstancesInputDto { Hosts = [new HostEntry { HostId = host.Id, Instances = current }] }));
        Assert.Equal((403, ResponseStatus.LicenseLimitReached), (renamed.Status, renamed.Body.StatusCode));
    }

    // J18 -----------------------------------------------------------------------------------------

    [Fact]
    public async Task J18_ServicesAndInstancesAreStoppedStartedAndRestarted()
    {
        var stored = await DeployAsync(NewCluster("services", "svc1.example", "svc2.example"));
        await using var session = new Session(fixture);
        var hosts = HostsOf(await LoadAsync(stored.Id));
        // One request names both hosts and is reused for stop and start.
        var allHosts = new StartHostsServicesInputDto { Hosts = hosts.Select(h => new HostInputDto { FQDN = h.FQDN }).ToList(), Services = ["Suricata"] };

        // Counted before the first service action so every run after it can be counted.
        var runs = fixture.Runs();
        Assert.Equal(200, Reply<ClusterTaskOutputDto>(await session.Clusters.StopHostsServicesAsync(stored.Id, allHosts)).Status);
        // Stop sets every instance's configured status to inactive.
        Assert.All(HostsOf(await LoadAsync(stored.Id)).SelectMany(h => h.ServicesInstances), i => Assert.Equal("inactive", i.ConfiguredServiceStatus));
        Assert.Equal(200, Reply<ClusterTaskOutputDto>(await session.Clusters.StartHostsServicesAsync(stored.Id, allHosts)).Status);
        // Start sets both the configured and the reported status to active.
        Assert.All(HostsOf(await LoadAsync(stored.Id)).SelectMany(h => h.ServicesInstances), i => Assert.Equal(("active", "active"), (i.ConfiguredServiceStatus, i.ActualServiceStatus)));

        // The only instance of the first host by FQDN, svc1.example.
        var one = new HostsServicesInstancesActionInputDto { Instances = [new HostServiceInstanceInputDto { Id = hosts[0].ServicesInstances.Single().Id }] };
        Assert.Equal(200, Reply<ClusterTaskOutputDto>(await session.Clusters.StopHostsServicesInstancesAsync(stored.Id, one)).Status);
        // Ordered by FQDN: svc1's instance is stopped and svc2's is still active.
        Assert.Equal(["inactive", "active"], HostsOf(await LoadAsync(stored.Id)).Select(h => h.ServicesInstances.Single().ConfiguredServiceStatus));
        Assert.Equal(200, Reply<ClusterTaskOutputDto>(await session.Clusters.StartHostsServicesInstancesAsync(stored.Id, one)).Status);
        Assert.Equal(200, Reply<ClusterTaskOutputDto>(await session.Clusters.RestartHostsServicesInstancesAsync(stored.Id, one)).Status);
        // After the instance start and restart both instances are configured active again.
        Assert.Equal(["active", "active"], HostsOf(await LoadAsync(stored.Id)).Select(h => h.ServicesInstances.Single().ConfiguredServiceStatus));
        // One playbook run per action: host stop, host start, instance stop, instance start and
        // instance restart make 5.
        Assert.Equal(5, fixture.TagsOfRunsAfter(runs).Count);
    }

    [Fact]
    public async Task J18_HostsWaitingForConfigurationAreNotStarted()
    {
        var stored = await DeployAsync(NewCluster("services-pending", "pend1.example"));
        await using var session = new Session(fixture);
        var group = (await LoadAsync(stored.Id)).ConfGroups.Single();
        // The settings change flags the only host as waiting for its configuration.
        Assert.Equal(200, Reply<bool>(await session.ConfGroups.UpdateConfGroupSettings(group.Id, Settings("""{"Suricata_SSH_PORTS": "2222"}""", "ssh port"))).Status);
        // Counted after the settings change, so any run the start caused would show up.
        var runs = fixture.Runs();

        var (status, reply) = Reply<ClusterTaskOutputDto>(await session.Clusters.StartHostsServicesAsync(stored.Id,
            new StartHostsServicesInputDto { Hosts = [new HostInputDto { FQDN = "pend1.example" }], Services = ["Suricata"] }));

        Assert.Equal(400, status);
        // The reply includes the hint text the service exposes as a constant.
        Assert.Contains(ClusterService.ApplyPendingConfigurationHint, reply.ErrorSummary);
        // The same count as before, so the refused start launched no playbook run.
        Assert.Equal(runs, fixture.Runs());
    }

    // J19 -----------------------------------------------------------------------------------------

    [Fact]
    public async Task J19_LogShipperIsAddedWithItsProfileAndRemovedAgain()
    {
        var stored = await DeployAsync(NewCluster("software", "sw1.example", "sw2.example"));
        await using var session = new Session(fixture);
        // The seeded log shipper profile the new software is added with.
        var elastic = await session.Db.ConfigurationProfiles.SingleAsync(p => p.Name == "Send events to ElasticSearch");
        var runs = fixture.Runs();

        var (addStatus, added) = Reply<ClusterTaskOutputDto>(await session.Clusters.AddTargetSoftwareAsync(stored.Id, new AddTargetSoftwareInputDto
        {
            Name = "Filebeat", MajorVersion = "8", Version = "8.17.0", Type = SoftwareType.LogShipper, Repository = RepositoryType.OSDefault,
            ConfigurationProfile = new ConfigurationProfileReferenceInputDto { Id = elastic.Id, Name = elastic.Name }
        }));
        Assert.Equal(200, addStatus);
        Assert.All(added.Data!.HostsStatus, h => Assert.True(h.Success));
        // Adding the software started at least one playbook run.
        Assert.NotEmpty(fixture.TagsOfRunsAfter(runs));
        var withFilebeat = await LoadAsync(stored.Id);
        // Sorted by name, so the check does not depend on stored order.
        Assert.Equal(["Filebeat", "Suricata"], withFilebeat.TargetSoftwares!.Select(t => t.Name).Order());
        Assert.Contains(withFilebeat.ConfigurationProfiles, p => p.Id == elastic.Id);

        // Adding a target software the cluster already has is refused with a 400.
        var twice = Reply<ClusterTaskOutputDto>(await session.Clusters.AddTargetSoftwareAsync(stored.Id, new AddTargetSoftwareInputDto
        {
            Name = "Suricata", MajorVersion = "7", Version = "7.0.10", Type = SoftwareType.IDS, Repository = RepositoryType.OSDefault
        }));
        Assert.Equal(400, twice.Status);

        var (removeStatus, _) = Reply<ClusterTaskOutputDto>(await session.Clusters.RemoveTargetSoftwareAsync(stored.Id,
            new RemoveTargetSoftwareInputDto { TargetSoftwareName = "Filebeat" }));
        Assert.Equal(200, removeStatus);
        // Removal leaves only the IDS software.
        Assert.Equal(["Suricata"], (await LoadAsync(stored.Id)).TargetSoftwares!.Select(t => t.Name));
    }

    [Fact]
    public async Task J19_UpgradeInstallsTheRequestedVersionAndRefusesMalformedOnes()
    {
        var stored = await DeployAsync(NewCluster("upgrade", "upg1.example", "upg2.example"));
        await using var session = new Session(fixture);
        // Both hosts of the cluster, for each requested version.
        UpgradeTargetSoftwareInputDto To(string version) => new()
        {
            TargetSoftwareName = "Suricata", NewTargetSoftwareVersion = version,
            Hosts = [new HostInputDto { FQDN = "upg1.example" }, new HostInputDto { FQDN = "upg2.example" }]
        };

        // "seven" is not a version number and is refused with a 400.
        var malformed = Reply<ClusterTaskOutputDto>(await session.Clusters.UpgradeTargetSoftwareAsync(stored.Id, To("seven")));
        var (status, _) = Reply<ClusterTaskOutputDto>(await session.Clusters.UpgradeTargetSoftwareAsync(stored.Id, To("7.0.11")));

        Assert.Equal(400, malformed.Status);
        Assert.Equal(200, status);
        var suricata = (await LoadAsync(stored.Id)).TargetSoftwares!.Single();
        // The stored version is the requested one, and the major version stays "7".
        Assert.Equal(("7.0.11", "7"), (suricata.Version, suricata.MajorVersion));
    }

    [Fact]
    public async Task J19_RepositoryTypeChangesAndTheInstalledVersionIsAcceptedOnlyWhenHostsAgree()
    {
        var stored = await DeployAsync(NewCluster("accept", "acc1.example", "acc2.example"));
        await using var session = new Session(fixture);
        // A changed repository type is stored on the target software.
        Assert.Equal(200, Reply<bool>(await session.Clusters.ChangeTargetSoftwareRepositoryTypeAsync(stored.Id,
            new ChangeTargetSoftwareRepositoryTypeInputDto { TargetSoftwareName = "Suricata", NewRepositoryType = RepositoryType.PreInstalled })).Status);
        Assert.Equal(RepositoryType.PreInstalled, (await LoadAsync(stored.Id)).TargetSoftwares!.Single().Repository);

        // The versions the hosts report with their heartbeat.
        async Task ReportAsync(params string[] versions)
        {
            // A scope of its own, as a heartbeat write would come from outside the session.
            await using var scope = fixture.Host.Scope();
            var db = scope.ServiceProvider.GetRequiredService<BrameRixContext>();
            var hosts = await db.Hosts.Where(h => h.FQDN.StartsWith("acc")).OrderBy(h => h.FQDN).ToListAsync();
            // versions[i] goes to the i-th host by FQDN, so the first argument is acc1's version
            // and the second acc2's.
            for (var i = 0; i < hosts.Count; i++)
                hosts[i].ServicesVersion = [new ServiceVersion { Name = "Suricata", Version = versions[i], UpdatedAt = DateTime.UtcNow }];
            await db.SaveChangesAsync();
        }
        AcceptInstalledTargetSoftwareVersionRequest Accept(string version) => new() { TargetSoftwareName = "Suricata", AcceptedVersion = version };

        // acc1 reports 7.0.12 and acc2 7.0.11.
        await ReportAsync("7.0.12", "7.0.11");
        var disagree = Reply<bool>(await session.Clusters.AcceptInstalledTargetSoftwareVersionAsync(stored.Id, Accept("7.0.12")));
        Assert.Equal(400, disagree.Status);
        // Hosts that do not agree make a 400 whose structured errors name every host, in FQDN
        // order.
        Assert.Equal(["acc1.example", "acc2.example"], disagree.Body.StructuredErrors!.Select(e => e.Host));

        await ReportAsync("7.0.12", "7.0.12");
        // All hosts now report 7.0.12, so accepting 7.0.11 is refused as no longer matching.
        var stale = Reply<bool>(await session.Clusters.AcceptInstalledTargetSoftwareVersionAsync(stored.Id, Accept("7.0.11")));
        var (status, _) = Reply<bool>(await session.Clusters.AcceptInstalledTargetSoftwareVersionAsync(stored.Id, Accept("7.0.12")));

        Assert.Equal(400, stale.Status);
        Assert.StartsWith("The installed version reported by hosts (7.0.12) no longer matches", stale.Body.ErrorSummary);
        Assert.Equal(200, status);
        var suricata = (await LoadAsync(stored.Id)).TargetSoftwares!.Single();
        // Only the matching version is accepted, and the major version stays "7".
        Assert.Equal(("7.0.12", "7"), (suricata.Version, suricata.MajorVersion));
    }

    // J20 -----------------------------------------------------------------------------------------

    [Fact]
    public async Task J20_ResettingSshTrustInstallsANewClusterKeyPair()
    {
        var stored = await DeployAsync(NewCluster("trust", "trust1.example", "trust2.example"));
        await using var session = new Session(fixture);
        // The encrypted public key before the reset, kept for comparison.
        var before = (await LoadAsync(stored.Id)).EncryptedPublicKey;

        // Both hosts with a new password, so a new key pair is made and installed.
        var (status, reply) = Reply<ClusterTaskOutputDto>(await session.Clusters.ResetSSHTrustAsync(stored.Id, new ResetSSHTrustDto
        {
            Hosts = [new HostInputDto { FQDN = "trust1.example" }, new HostInputDto { FQDN = "trust2.example" }],
            SSHUserAccount = "bramerix", SSHPort = 22, SSHPassword = "new-ssh-pass"
        }));
        // No password is given, so the reset is refused with a 400.
        var noCredentials = Reply<ClusterTaskOutputDto>(await session.Clusters.ResetSSHTrustAsync(stored.Id, new ResetSSHTrustDto
        {
            Hosts = [new HostInputDto { FQDN = "trust1.example" }], SSHUserAccount = "bramerix", SSHPort = 22
        }));

        Assert.Equal(200, status);
        Assert.Equal(2, reply.Data!.HostsStatus.Count);
        // The last run used the setupSSHTrust tag.
        Assert.Equal("setupSSHTrust", fixture.LastTags());
        // The stored public key ciphertext has changed.
        Assert.NotEqual(before, (await LoadAsync(stored.Id)).EncryptedPublicKey);
        Assert.Equal(400, noCredentials.Status);
    }

    // J21 -----------------------------------------------------------------------------------------

    [Fact]
    public async Task J21_ClusterNameIsChangedToAFreeNameOnly()
    {
        var stored = await DeployAsync(NewCluster("old-name", "name1.example"));
        // A second cluster whose name the rename below tries to take.
        await DeployAsync(NewCluster("taken-name", "name2.example"));
        await using var session = new Session(fixture);

        // The unchanged name, a name another cluster holds, then a free name.
        var same = Reply<bool>(await session.Clusters.UpdateClusterNameAsync(stored.Id, new UpdateClusterNameRequest { NewName = "old-name" }));
        var taken = Reply<bool>(await session.Clusters.UpdateClusterNameAsync(stored.Id, new UpdateClusterNameRequest { NewName = "taken-name" }));
        var (status, renamed) = Reply<bool>(await session.Clusters.UpdateClusterNameAsync(stored.Id, new UpdateClusterNameRequest { NewName = "new-name" }));

        Assert.Equal((400, "The new cluster name is the same as the current name."), (same.Status, same.Body.ErrorSummary));
        Assert.Equal(400, taken.Status);
        Assert.Equal((200, true), (status, renamed.Data));
        // Only the free name was stored.
        Assert.Equal("new-name", (await LoadAsync(stored.Id)).Name);
    }

    [Fact]
    public async Task J21_SettingsAreStoredAndPushedToTheHosts()
    {
        var stored = await DeployAsync(NewCluster("settings", "set1.example", "set2.example"));
        await using var session = new Session(fixture);
        var runs = fixture.Runs();

        // Only log management is changed, with a 30-day keep, a 70 disk threshold and a 5-minute
        // frequency.
        var (status, _) = Reply<ClusterTaskOutputDto>(await session.Clusters.UpdateClusterSettingsAsync(stored.Id, new UpdateClusterSettingsInputDto
        {
            LogManagement = new LogManagementSettingsInputDto { Enabled = true, KeepDays = 30, DiskUtilizationThreshold = 70, RunFrequencyMinutes = 5 }
        }));

        Assert.Equal(200, status);
        var cluster = await LoadAsync(stored.Id);
        // All three numbers are stored on the cluster's settings.
        Assert.Equal((30, 70, 5), (cluster.Settings!.LogManagement.KeepDays, cluster.Settings.LogManagement.DiskUtilizationThreshold, cluster.Settings.LogManagement.RunFrequencyMinutes));
        // The change was pushed to the hosts through a configure run.
        Assert.Equal("configure", fixture.TagsOfRunsAfter(runs)[0]);
        // After that push no host is left flagged.
        Assert.All(HostsOf(cluster), h => Assert.False(h.NeedsConfigUpdate));
    }

    /// <summary>
    /// An existing deployment with rules and health monitoring on and log management off;
    /// ServiceControl is left unset, which the capability filter test expects to find not enabled.
    /// </summary>
    private static NewClusterInputDto ExistingCluster(string name, string fqdn)
    {
        var input = NewCluster(name, fqdn);
        input.DeploymentType = DeploymentType.Existing;
        // Replaces the fresh deployment's capability set from NewCluster.
        input.Capabilities = new ClusterCapabilitiesInputDto { RulesManagement = true, HealthMonitoring = true, LogManagement = false };
        return input;
    }

    /// <summary>
    /// Rules and health stay on, the three fresh-deployment capabilities and log management are
    /// off, and only service control is chosen by the caller.
    /// </summary>
    private static UpdateClusterCapabilitiesInputDto Capabilities(bool serviceControl) => new()
    {
        RulesManagement = true, HealthMonitoring = true, ServiceControl = serviceControl,
        PackageManagement = false, ConfigurationManagement = false, LogManagement = false
    };

    [Fact]
    public async Task J21_CapabilitiesOfAnExistingClusterAreSwitchedOnButAFreshClusterKeepsAll()
    {
        var existing = await DeployAsync(ExistingCluster("adopted", "adopt1.example"));
        var fresh = await DeployAsync(NewCluster("fresh", "fresh1.example"));
        await using var session = new Session(fixture);

        // Turns service control on for the existing cluster.
        var (status, _) = Reply<ClusterTaskOutputDto>(await session.Clusters.UpdateClusterCapabilitiesAsync(existing.Id,
            Capabilities(serviceControl: true)));
        // A request with every capability off is refused.
        var none = Reply<ClusterTaskOutputDto>(await session.Clusters.UpdateClusterCapabilitiesAsync(existing.Id,
            new UpdateClusterCapabilitiesInputDto { RulesManagement = false, HealthMonitoring = false, ServiceControl = false, PackageManagement = false, ConfigurationManagement = false, LogManagement = false }));
        // Any capability change on a fresh cluster is refused.
        var freshReply = Reply<ClusterTaskOutputDto>(await session.Clusters.UpdateClusterCapabilitiesAsync(fresh.Id,
            Capabilities(serviceControl: false)));

        Assert.Equal(200, status);
        var capabilities = (await LoadAsync(existing.Id)).Capabilities!;
        // Service control is now on, alongside rules and health monitoring, while configuration
        // management stays off.
        Assert.Equal((true, true, true, false), (capabilities.RulesManagement, capabilities.HealthMonitoring, capabilities.ServiceControl, capabilities.ConfigurationManagement));
        Assert.Equal((400, "At least one capability must be enabled."), (none.Status, none.Body.ErrorSummary));
        Assert.Equal(400, freshReply.Status);
        Assert.StartsWith("Cannot update capabilities for a Fresh deployment cluster.", freshReply.Body.ErrorSummary);
    }

    // Checks the jobs rest on ----------------------------------------------------------------------

    private async Task<ActionResult?> RunCapabilityFilterAsync(string capability, long clusterId)
    {
        // A plain scope with no signed-in user, because the filter itself only needs services from
        // the request.
        await using var scope = fixture.Host.Scope();
        // RequestServices lets the filter resolve scoped services such as the database context
        // from this scope.
        var httpContext = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
        // The cluster id is handed over as an action argument keyed clusterId, as model binding
        // would supply it to the action.
        var context = new ActionExecutingContext(
            new ActionContext(httpContext, new RouteData(), new ActionDescriptor()),
            [], new Dictionary<string, object?> { ["clusterId"] = clusterId }, controller: null!);
        // Set only when the filter calls next, that is, when it lets the action run.
        var reached = false;
        // The next delegate stands for the action and hands back an executed context.
        await new RequireClusterCapabilityAttribute(capability).OnActionExecutionAsync(context, () =>
        {
            reached = true;
            return Task.FromResult(new ActionExecutedContext(context, [], controller: null!));
        });
        // Null means the filter let the action run; otherwise the result the filter set on the
        // context is returned.
        return reached ? null : (ActionResult?)context.Result;
    }

    [Fact]
    public async Task CapabilityFilterLetsEnabledCapabilitiesThroughAndAnswersMissingOnesAndUnknownClusters()
    {
        var existing = await DeployAsync(ExistingCluster("filtered", "filt1.example"));

        // Rules management is on for the existing cluster, so the filter lets the action run.
        Assert.Null(await RunCapabilityFilterAsync("RulesManagement", existing.Id));
        // Service control is not enabled there, so the filter answers with a 400 naming it.
        var missing = Assert.IsType<BadRequestObjectResult>(await RunCapabilityFilterAsync("ServiceControl", existing.Id));
        Assert.Equal("The 'ServiceControl' capability is not enabled for this cluster. Please enable it in cluster settings to use this feature.",
            Assert.IsType<ApiResponse<string>>(missing.Value).ErrorSummary);
        // An unknown cluster id gets a 404.
        Assert.IsType<NotFoundObjectResult>(await RunCapabilityFilterAsync("ServiceControl", long.MaxValue));
    }

    [Fact]
    public async Task UnknownClusterIsNotFoundAcrossTheJobs()
    {
        await using var session = new Session(fixture);
        // long.MaxValue serves as a cluster id no stored cluster has.
        const long unknown = long.MaxValue;

        // Each reply is read with the payload type of its own action, and each must be a 404.
        Assert.Equal(404, Reply<ClusterOutputDto>(await session.Clusters.GetClusterAsync(unknown)).Status);
        Assert.Equal(404, Reply<ClusterTaskOutputDto>(await session.Clusters.UninstallCluster(unknown, new UninstallClusterInputDto())).Status);
        Assert.Equal(404, Reply<ClusterTaskOutputDto>(await session.Clusters.UpdateHostsConfigAsync(unknown, Push("x.example"))).Status);
        Assert.Equal(404, Reply<bool>(await session.Clusters.UpdateClusterNameAsync(unknown, new UpdateClusterNameRequest { NewName = "x" })).Status);
        Assert.Equal(404, Reply<ConfGroup>(await session.ConfGroups.CreateConfGroup(new CreateConfGroupInputDto { Name = "x", ClusterId = unknown })).Status);
        Assert.Equal(404, Reply<bool>(await session.ConfGroups.UpdateConfGroupSettings(unknown, Settings("{}", "x"))).Status);
    }
}
