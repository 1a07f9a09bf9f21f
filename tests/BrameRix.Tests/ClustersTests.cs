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
/// One program for the class. Its ansible-playbook runs the stand-in with every host whose name
/// starts with "down" reported unreachable, and logs each argument list.
/// </summary>
public sealed class ClustersFixture : IAsyncLifetime
{
    public string Directory { get; } = System.IO.Directory.CreateTempSubdirectory("bramerix_clusters_").FullName;
    public string StubLog => Path.Combine(Directory, "argv.jsonl");
    public TestHost Host { get; private set; } = null!;
    public long UserId { get; private set; }

    public async Task InitializeAsync()
    {
        var binary = Path.Combine(Directory, "ansible-playbook");
        await File.WriteAllTextAsync(binary,
            "#!/bin/sh\n" +
            "down=$(printf '%s\\n' \"$@\" | tr ',' '\\n' | grep '^down' | paste -sd, -)\n" +
            "export ANSIBLE_STUB_UNREACHABLE=\"$down\"\n" +
            $"export ANSIBLE_STUB_LOG='{StubLog}'\n" +
            $"exec '{Path.Combine(TestHost.RepositoryDirectory, "stubs", "ansible-playbook")}' \"$@\"\n");
        File.SetUnixFileMode(binary, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Host = new TestHost(new() { ["AdvancedSettings:AnsiblePlaybookBinaryPath"] = binary });
        await Host.StartAsync();

        await using var scope = Host.Scope();
        var context = scope.ServiceProvider.GetRequiredService<BrameRixContext>();
        var adminRoleId = await context.Roles.Where(r => r.Name == BuiltInRolesList.Admin.Name).Select(r => r.Id).SingleAsync();
        var added = await scope.ServiceProvider.GetRequiredService<IUserService>().AddUserAsync(new UserInputDto
        {
            UserName = "operator",
            Email = "operator@example.test",
            Password = "Operator-Pass-1",
            Status = UserStatus.Enabled,
            Roles = [adminRoleId]
        });
        Assert.True(added.Success, added.ErrorSummary);
        UserId = added.Data!.Id;
    }

    /// <summary>The tags of the latest playbook run.</summary>
    public string LastTags()
    {
        var argv = JsonSerializer.Deserialize<List<string>>(File.ReadLines(StubLog).Last())!;
        return argv[argv.IndexOf("--tags") + 1];
    }

    public Task DisposeAsync()
    {
        Host.Dispose();
        System.IO.Directory.Delete(Directory, recursive: true);
        return Task.CompletedTask;
    }
}

public class ClustersTests(ClustersFixture fixture) : IClassFixture<ClustersFixture>
{
    /// <summary>
    /// A scope whose signed-in user is the operator, as the cookie sign-in leaves it; controllers
    /// get the same HttpContext.
    /// </summary>
    private sealed class Session : IAsyncDisposable
    {
        public AsyncServiceScope Scope { get; }
        public IServiceProvider Services => Scope.ServiceProvider;
        public BrameRixContext Db => Services.GetRequiredService<BrameRixContext>();
        private readonly HttpContext _httpContext;

        public Session(ClustersFixture fixture)
        {
            Scope = fixture.Host.Scope();
            _httpContext = new DefaultHttpContext
            {
                RequestServices = Scope.ServiceProvider,
                User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Id", fixture.UserId.ToString())], "BrameRixAuth"))
            };
            Services.GetRequiredService<IHttpContextAccessor>().HttpContext = _httpContext;
        }

        public T Controller<T>() where T : ControllerBase
        {
            var controller = ActivatorUtilities.CreateInstance<T>(Services);
            controller.ControllerContext = new ControllerContext { HttpContext = _httpContext };
            return controller;
        }

        public ClustersController Clusters => Controller<ClustersController>();
        public ConfGroupsController ConfGroups => Controller<ConfGroupsController>();

        public ValueTask DisposeAsync() => Scope.DisposeAsync();
    }

    private static (int Status, ApiResponse<T> Body) Reply<T>(ActionResult result)
    {
        var objectResult = Assert.IsAssignableFrom<ObjectResult>(result);
        return (objectResult.StatusCode ?? 200, Assert.IsType<ApiResponse<T>>(objectResult.Value));
    }

    private static (int Status, ApiResponse<T> Body) Reply<T>(ActionResult<T> result) => Reply<T>(result.Result!);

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
        await using var session = new Session(fixture);
        var services = session.Services;
        var db = session.Db;
        var profile = await db.ConfigurationProfiles.FirstAsync(p => p.TargetSoftware == "Suricata" && p.Name == "IDS");
        input.DeploymentStage = DeploymentStage.Deployment;
        input.TargetSoftwareSettings =
        [
            new TargetSoftwareSettings { TargetSoftwareName = "Suricata", configurationProfile = new ConfigurationProfileReferenceInputDto { Id = profile.Id, Name = profile.Name }, CustomSettings = new Dictionary<string, string>() }
        ];

        var clusterService = (ClusterService)services.GetRequiredService<IClusterService>();
        var setup = await clusterService.PrepareNewClusterSetupAsync(input, false);
        Assert.True(setup.Success, setup.ErrorSummary);
        var run = await services.GetRequiredService<IAnsiblePlaybookService>().DeployNewClusterAsync(
            input, setup.Data.targetSoftwareSettings, setup.Data.keyPair.PublicKey, setup.Data.keyPair.PrivateKey);
        Assert.True(run.Success, run.ErrorSummary);

        var encryption = services.GetRequiredService<IEncryptionService>();
        var now = DateTime.UtcNow;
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
        var group = new ConfGroup { Name = "Default", Description = "Default hosts config group", Cluster = cluster, CreatedAt = now, UpdatedAt = now };
        db.AddRange(cluster, group);
        foreach (var deployed in run.Data!.GetSuccessfulHosts())
        {
            var hostInput = input.Hosts.Single(h => h.FQDN == deployed.FQDN);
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
            foreach (var instanceInput in hostInput.ServicesInstances!)
            {
                var instance = instanceInput.ToEntity();
                instance.ConfiguredServiceStatus = instance.ActualServiceStatus = "inactive";
                instance.Uptime = instance.CreatedAt = instance.UpdatedAt = now;
                instance.Host = host;
                db.Add(instance);
            }
        }
        var confSet = new ConfSet { Version = 1, Notes = "Initial Configuration.", CreatedBy = "operator", CreatedAt = now, ConfGroup = group };
        db.Add(confSet);
        var attributes = services.GetRequiredService<IConfAttributeService>();
        foreach (var attribute in setup.Data.confAttributes)
            Assert.True((await attributes.CreateConfAttributeAsync(attribute.Key, attribute.Value, attribute.ConfigurationProfile.Id, confSet, true)).Success);
        await db.SaveChangesAsync();
        return cluster;
    }

    private async Task<Cluster> LoadAsync(long clusterId)
    {
        await using var session = new Session(fixture);
        return await session.Db.Clusters.AsNoTracking()
            .Include(c => c.ConfigurationProfiles)
            .Include(c => c.ConfGroups).ThenInclude(g => g.Hosts).ThenInclude(h => h.ServicesInstances)
            .Include(c => c.ConfGroups).ThenInclude(g => g.ConfSets)
            .SingleAsync(c => c.Id == clusterId);
    }

    private static List<Host> HostsOf(Cluster cluster) => cluster.ConfGroups.SelectMany(g => g.Hosts).OrderBy(h => h.FQDN).ToList();

    // J9 ------------------------------------------------------------------------------------------

    [Fact]
    public async Task J9_ViewClustersAClusterItsConfSetAndTheRuleRegistrationSnippet()
    {
        var stored = await DeployAsync(NewCluster("view", "view1.example", "view2.example"));
        await using var session = new Session(fixture);

        var (listStatus, list) = Reply<List<ClusterOutputDto>>(await session.Clusters.GetClustersAsync());
        Assert.Equal(200, listStatus);
        Assert.Contains(list.Data!, c => c.Id == stored.Id && c.Name == "view");

        var (status, one) = Reply<ClusterOutputDto>(await session.Clusters.GetClusterAsync(stored.Id));
        Assert.Equal(200, status);
        var group = Assert.Single(one.Data!.ConfGroups!);
        Assert.Equal(["view1.example", "view2.example"], group.Hosts!.Select(h => h.FQDN).Order());
        var confSet = Assert.Single(group.ConfSets!);
        Assert.Null(confSet.ConfAttributes);

        var (setStatus, set) = Reply<ConfSetOutputDto>(await session.Controller<ConfSetsController>().GetConfSetAsync(confSet.Id));
        Assert.Equal(200, setStatus);
        Assert.Contains(set.Data!.ConfAttributes!, a => a.Key == "Suricata_HOME_NET" && a.Value == "10.0.0.0/8,172.16.0.0/12,192.168.0.0/16");

        var (snippetStatus, snippet) = Reply<List<RulesRegistrationInstanceStatusDto>>(await session.Clusters.GetRulesRegistrationSnippetAsync(stored.Id));
        Assert.Equal(200, snippetStatus);
        Assert.Equal(2, snippet.Data!.Count);
    }
}
