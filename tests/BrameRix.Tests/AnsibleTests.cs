/*
 * Ansible: playbook runs from the program's own container through the ansible-playbook stand-in
 * (per-host success with facts, an unreachable host's failure, the temporary key files and the
 * SSH control folder gone afterwards, one run at a time per service), SSH key pairs from
 * ssh-keygen in each key type, the parsing of playbook output into host failures, the command
 * line, and the rule that removes stale temporary SSH files.
 */
using System.Text.Json;
using BrameRix.Dtos;
using BrameRix.Dtos.AnsibleDtos;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services;
using BrameRix.Services.AnsiblePlaybookService;
using BrameRix.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace BrameRix.Tests;

/// <summary>
/// One program for the class: ansible-playbook is a small script that runs the stand-in with
/// "down.example" reported unreachable, a task failing on "broken.example", every argument list
/// logged and an --extra-vars @file copied.
/// </summary>
public sealed class AnsibleFixture : IAsyncLifetime
{
    public string Directory { get; } = System.IO.Directory.CreateTempSubdirectory("bramerix_ansible_").FullName;
    public string StubLog => Path.Combine(Directory, "argv.jsonl");
    /// <summary>A copy, mode kept, of the latest run's --extra-vars @file, which the program deletes after the run.</summary>
    public string ExtraVarsFileCopy => Path.Combine(Directory, "extra-vars-file");
    public TestHost Host { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        var binary = Path.Combine(Directory, "ansible-playbook");
        await File.WriteAllTextAsync(binary,
            "#!/bin/sh\n" +
            "export ANSIBLE_STUB_UNREACHABLE=down.example ANSIBLE_STUB_FAIL=broken.example\n" +
            $"export ANSIBLE_STUB_LOG='{StubLog}'\n" +
            $"for a in \"$@\"; do case \"$a\" in @*) cp -p \"${{a#@}}\" '{ExtraVarsFileCopy}';; esac; done\n" +
            $"exec '{Path.Combine(TestHost.RepositoryDirectory, "stubs", "ansible-playbook")}' \"$@\"\n");
        File.SetUnixFileMode(binary, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Host = new TestHost(new() { ["AdvancedSettings:AnsiblePlaybookBinaryPath"] = binary });
        await Host.StartAsync();
    }

    /// <summary>The argument list of the latest run.</summary>
    public List<string> LastArguments()
        => JsonSerializer.Deserialize<List<string>>(File.ReadLines(StubLog).Last())!;

    public Task DisposeAsync()
    {
        Host.Dispose();
        System.IO.Directory.Delete(Directory, recursive: true);
        return Task.CompletedTask;
    }
}

public class AnsibleTests(AnsibleFixture fixture) : IClassFixture<AnsibleFixture>
{
    private static Cluster NewCluster(IEncryptionService encryption) => new()
    {
        Name = "c1",
        DeploymentType = DeploymentType.Fresh,
        SSHUserAccount = "bramerix",
        SSHPort = 2222,
        EncryptedPrivateKey = encryption.Encrypt("-----BEGIN OPENSSH PRIVATE KEY-----\nkey\n-----END OPENSSH PRIVATE KEY-----\n"),
        TargetSoftwares = [new TargetSoftware { Name = "Suricata", Version = "7.0.10", MajorVersion = "7", Type = SoftwareType.IDS, Repository = RepositoryType.OSDefault }]
    };

    private static List<string> ExtraVars(List<string> argv)
        => argv.Select((a, i) => (a, i)).Where(p => p.a == "--extra-vars").Select(p => argv[p.i + 1]).ToList();

    [Fact]
    public async Task RunOnTwoRegisteredHostsGivesPerHostSuccessWithFactsAndRemovesItsKeyFile()
    {
        await using var scope = fixture.Host.Scope();
        var encryption = scope.ServiceProvider.GetRequiredService<IEncryptionService>();
        var ansible = scope.ServiceProvider.GetRequiredService<IAnsiblePlaybookService>();
        var cluster = NewCluster(encryption);

        var result = await ansible.StartHostsServicesAsync(cluster,
            [new Host { FQDN = "h1.example" }, new Host { FQDN = "h2.example" }], cluster.TargetSoftwares!, "{\"hostSpecific\":{}}");

        Assert.True(result.Success, result.ErrorSummary);
        Assert.Equal(["h1.example", "h2.example"], result.Data!.HostsStatus.Select(h => h.FQDN));
        Assert.All(result.Data.HostsStatus, h =>
        {
            Assert.True(h.Success);
            Assert.Equal(["lo", "eth0"], h.Facts!.Interfaces);
            Assert.Equal("7.0.10", h.Facts.InstalledSuricataVersion);
            Assert.Equal("/etc/suricata/suricata.yaml", h.Facts.DetectedSuricataInstances!.Single().ConfigPath);
        });

        var keyFile = fixture.LastArguments()[fixture.LastArguments().IndexOf("--private-key") + 1];
        Assert.StartsWith(Path.Combine(Path.GetTempPath(), "bramerix_ssh_key_"), keyFile);
        Assert.False(File.Exists(keyFile));
    }

    [Fact]
    public async Task CommandLineHasOptionsThenPlainThenJsonExtraVarsThenThePlaybook()
    {
        await using var scope = fixture.Host.Scope();
        var encryption = scope.ServiceProvider.GetRequiredService<IEncryptionService>();
        var ansible = scope.ServiceProvider.GetRequiredService<IAnsiblePlaybookService>();
        var cluster = NewCluster(encryption);

        var result = await ansible.UpdateHostsConfigAsync(cluster, [new Host { FQDN = "h1.example" }],
            "{\"suricata\":{\"say\":\"a spaced word\"}}", ["delete_repo"]);

        Assert.True(result.Success, result.ErrorSummary);
        var argv = fixture.LastArguments();
        Assert.Equal(["--tags", "configure,delete_repo", "-u", "bramerix", "--private-key"], argv[..5]);
        Assert.Equal(["-c", "ssh", "-i", "h1.example,"], argv[6..10]);
        Assert.Equal(Path.Combine(TestHost.SourceDirectory, "resources", "ansible", "playbook.yml"), argv[^1]);

        var extraVars = ExtraVars(argv);
        Assert.Equal(["ansible_port=2222", "clusterDeploymentType=0", "ApiURL=http://127.0.0.2:5099/api/v1/", "pkg_manager_task_timeout=300"],
            extraVars[..4]);
        var json = extraVars[4..].Select(v => JsonDocument.Parse(v).RootElement).ToList();
        Assert.Equal(["clusterSettings", "targetSoftwares", "suricata"], json.Select(j => j.EnumerateObject().Single().Name));
        Assert.Equal("Suricata", json[1].GetProperty("targetSoftwares")[0].GetProperty("Name").GetString());
        Assert.Equal("a spaced word", json[2].GetProperty("suricata").GetProperty("say").GetString());
    }

    [Fact]
    public async Task UnreachableAndFailingHostsFailWithTheirTaskAndMessageAndTheRunLeavesNoKeyFilesOrControlFolder()
    {
        await using var scope = fixture.Host.Scope();
        var ansible = scope.ServiceProvider.GetRequiredService<IAnsiblePlaybookService>();

        var result = await ansible.ResetSSHTrustAsync(["h1.example", "down.example", "broken.example"], "admin", "pa\"ss'w", null!, 22,
            "ssh-ed25519 AAAA cluster", "-----BEGIN OPENSSH PRIVATE KEY-----\ncluster\n-----END OPENSSH PRIVATE KEY-----", DeploymentType.Fresh, null!);

        Assert.False(result.Success);
        Assert.Equal(ResponseStatus.PlaybookExecutionFailed, result.StatusCode);
        Assert.Equal(["down.example", "broken.example"], result.StructuredErrors!.Select(e => e.Host));
        var taskErrors = result.StructuredErrors!.Select(e => Assert.Single(e.TaskErrors)).ToList();
        Assert.All(taskErrors, t => Assert.Equal("setupSSHTrust", t.Task));
        Assert.Equal(["Failed to connect to the host via ssh", "Task failed on broken.example"], taskErrors.Select(t => t.Message));

        var argv = fixture.LastArguments();
        var extraVars = ExtraVars(argv);
        // The password is sent for both logins in an owner-only JSON file given as --extra-vars @file,
        // with the value Ansible took from the escaped key=value form, and is in no argument.
        Assert.DoesNotContain(argv, a => a.Contains("pa\"ss") || a.Contains("pa\\\"ss") || a.Contains("ansible_ssh_pass"));
        var passwordFile = Assert.Single(extraVars, v => v.StartsWith('@'))[1..];
        Assert.False(File.Exists(passwordFile));
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(fixture.ExtraVarsFileCopy));
        var passwords = JsonDocument.Parse(File.ReadAllText(fixture.ExtraVarsFileCopy)).RootElement;
        Assert.Equal("pa\"ss'w", passwords.GetProperty("ansible_ssh_pass").GetString());
        Assert.Equal("pa\"ss'w", passwords.GetProperty("ansible_become_password").GetString());
        var keyFiles = extraVars.Where(v => v.StartsWith("cluster_ssh_")).Select(v => v[(v.IndexOf('=') + 1)..]).ToList();
        Assert.Equal(2, keyFiles.Count);
        Assert.All(keyFiles, k => Assert.False(File.Exists(k)));
        var sshArgs = JsonDocument.Parse(extraVars.Last()).RootElement.GetProperty("ansible_ssh_args").GetString()!;
        var controlFolder = Path.GetDirectoryName(sshArgs.Split("ControlPath=")[1])!;
        Assert.Matches("^bramerix_ssh_cp_[0-9a-f]{12}$", Path.GetFileName(controlFolder));
        Assert.False(Directory.Exists(controlFolder));
    }

    [Fact]
    public async Task OneServiceRunsOnePlaybookAtATime()
    {
        await using var scope = fixture.Host.Scope();
        var ansible = (AnsiblePlaybookService)scope.ServiceProvider.GetRequiredService<IAnsiblePlaybookService>();

        var first = ansible.ExecuteAsync("h1.example,", "playbook.yml");
        var second = await ansible.ExecuteAsync("h2.example,", "playbook.yml");

        Assert.Equal(ResponseStatus.BackendError, second.StatusCode);
        Assert.StartsWith("Another Ansible run of this operation is still in progress", second.ErrorSummary);
        Assert.True((await first).Success);
        Assert.True((await ansible.ExecuteAsync("h2.example,", "playbook.yml")).Success);
    }

    [Theory]
    [InlineData(SshKeyType.RSA, 2048, "ssh-rsa ")]
    [InlineData(SshKeyType.ECDSA, 256, "ecdsa-sha2-nistp256 ")]
    public async Task SshKeyPairComesFromSshKeygen(SshKeyType type, int size, string publicKeyStart)
    {
        var encryption = fixture.Host.Services.GetRequiredService<IEncryptionService>();

        var pair = await encryption.GenerateSshKeyPairAsync(type, size, "BrameRix-Cluster");

        Assert.StartsWith("-----BEGIN OPENSSH PRIVATE KEY-----", pair.PrivateKey);
        Assert.StartsWith(publicKeyStart, pair.PublicKey);
        Assert.EndsWith(" BrameRix-Cluster", pair.PublicKey.TrimEnd());
    }

    [Fact]
    public void ResultsParseIntoFactsAndHostFailureMessages()
    {
        const string output = """
        {"custom_stats":{},"global_custom_stats":{},
         "plays":[{"play":{"id":"p","name":"all"},"tasks":[
          {"task":{"id":"t1","name":"Gathering Facts"},"hosts":{
            "ok.example":{"action":"gather_facts","ansible_facts":{"ansible_interfaces":["eth1"],"available_suricata_versions":["7.0.9","7.0.10"]}},
            "denied.example":{"unreachable":true,"msg":"Failed to connect to the host via ssh: admin@denied.example: Permission denied (publickey,password)."},
            "loop.example":{"action":"gather_facts"}}},
          {"task":{"id":"t2","name":"install packages"},"hosts":{
            "ok.example":{"action":"package"},
            "loop.example":{"failed":true,"msg":"One or more items failed","results":[
              {"failed":true,"msg":"No package suricata available.","_ansible_item_label":"suricata"},
              {"failed":false,"msg":"ok","_ansible_item_label":"jq"},
              {"failed":false,"msg":["a message given","as a list"],"_ansible_item_label":"curl"},
              "a failed item given as plain text"]}}},
          {"task":{"id":"t3","name":"packages : fail"},"hosts":{
            "loop.example":{"failed":true,"msg":"Installing the packages failed"}}}]}],
         "stats":{"ok.example":{"ok":2},"denied.example":{"unreachable":1},"loop.example":{"ok":1,"failures":1}}}
        """;

        var parsed = JsonSerializer.Deserialize<AnsiblePlaybookOutputDto>(output)!;
        var failures = parsed.Plays.Single().GetFailedHostDetails();

        Assert.Equal(["denied.example", "loop.example"], failures.Keys.Order());
        Assert.Equal(["eth1"], parsed.GetHostFacts("ok.example").Interfaces);
        Assert.Equal(["7.0.9", "7.0.10"], parsed.GetHostFacts("ok.example").AvailableSuricataVersions);

        var (denied, deniedText) = AnsiblePlaybookService.BuildFailedHostError("denied.example",
            failures["denied.example"], parsed.GetHostFacts("denied.example"), true, NullLogger.Instance);
        Assert.StartsWith("task: \"Gathering Facts\" failed with error message: \"The host rejected the cluster's SSH key (admin@denied.example). Fix: Cluster Actions → Reset SSH Trust", deniedText);
        Assert.Equal("Gathering Facts", denied.TaskErrors.Single().Task);

        var (_, userText) = AnsiblePlaybookService.BuildFailedHostError("denied.example",
            failures["denied.example"], null, false, NullLogger.Instance);
        Assert.Contains("The host refused the credentials entered for user 'admin'.", userText);

        // The loop task's per-item causes win over the later generic "fail" task.
        var (loop, loopText) = AnsiblePlaybookService.BuildFailedHostError("loop.example",
            failures["loop.example"], parsed.GetHostFacts("loop.example"), false, NullLogger.Instance);
        Assert.Equal("task: \"install packages\" failed with error message: \"item suricata: No package suricata available.; a failed item given as plain text\"", loopText);
        Assert.Equal("install packages", loop.TaskErrors.Single().Task);
    }

    [Fact]
    public async Task StaleTemporaryFileRemovalTakesOnlyOldUnusedEntriesWithBrameRixNames()
    {
        Assert.Equal(TimeSpan.FromSeconds(1800) + TimeSpan.FromHours(1), AnsiblePlaybookService.GetStaleTemporaryFileMinimumAge(null));
        Assert.Equal(TimeSpan.FromSeconds(4000) + TimeSpan.FromHours(1),
            AnsiblePlaybookService.GetStaleTemporaryFileMinimumAge(new AppSettings { LongOperationTimeoutSeconds = 600, QuickOperationTimeoutSeconds = 4000 }));

        var directory = Directory.CreateTempSubdirectory("bramerix_stale_").FullName;
        var now = DateTime.UtcNow;
        var hex = string.Concat(Enumerable.Repeat("0123456789abcdef", 4));
        string Entry(string name, TimeSpan age, bool folder = false)
        {
            var path = Path.Combine(directory, name);
            if (folder)
            {
                Directory.CreateDirectory(path);
                Directory.SetLastWriteTimeUtc(path, now - age);
            }
            else
            {
                File.WriteAllText(path, "key");
                File.SetLastWriteTimeUtc(path, now - age);
            }
            return path;
        }

        var oldKey = Entry("bramerix_ssh_key_" + hex, TimeSpan.FromHours(2));
        var oldFolder = Entry("bramerix_ssh_cp_" + hex[..12], TimeSpan.FromHours(2), folder: true);
        var kept = new[]
        {
            Entry("bramerix_ssh_key_" + hex[1..], TimeSpan.FromHours(2)),
            Entry("bramerix_ssh_key_" + hex.ToUpperInvariant(), TimeSpan.FromHours(2)),
            Entry("bramerix_ssh_key_" + hex.Replace('0', '1'), TimeSpan.FromMinutes(30)),
            Entry("bramerix_ssh_cp_" + hex[1..13], TimeSpan.FromHours(2)),
            Entry("bramerix_ssh_key_" + hex.Replace('0', '2'), TimeSpan.FromHours(2), folder: true),
            Entry("bramerix_ssh_key_" + hex.Replace('0', '3'), TimeSpan.FromHours(2)),
        };
        AnsiblePlaybookService.RegisterLiveTemporaryPath(kept[^1]);
        try
        {
            var removed = await AnsiblePlaybookService.RemoveStaleTemporaryFilesAsync(directory, now, TimeSpan.FromHours(1), NullLogger.Instance);

            Assert.Equal([oldFolder, oldKey], removed.Order());
            Assert.False(File.Exists(oldKey) || Directory.Exists(oldFolder));
            Assert.All(kept, path => Assert.True(File.Exists(path) || Directory.Exists(path), path));
        }
        finally
        {
            AnsiblePlaybookService.UnregisterLiveTemporaryPath(kept[^1]);
            Directory.Delete(directory, recursive: true);
        }
    }
}
