/*
 * Telemetry jobs against a local listener standing in for the vendor's update and telemetry
 * server (AdvancedSettings.TelemetryServerUrl points the program at it): a front-end failure
 * report, a server-side warning through the log sink, the daily snapshot and the update check each
 * reach it with the fields the code builds, and none does when opted out by environment variable
 * or by the settings rows. The hourly clean-up removes only SSH leftovers older than the operation
 * timeouts allow. Then the sanitizer's rules. The class runs alone, because the opt-out variables
 * and the log sink's reporter are process-wide.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using BrameRix.Controllers;
using BrameRix.Data;
using BrameRix.Dtos.TelemetryDtos;
using BrameRix.Helpers;
using BrameRix.Services.ScheduledTasks;
using BrameRix.Services.TelemetrySanitizer;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BrameRix.Tests;

[CollectionDefinition("Telemetry", DisableParallelization = true)]
public class TelemetryCollection
{
}

[Collection("Telemetry")]
public class TelemetryTests
{
    /// <summary>
    /// Records every request it receives and answers 200 with an update-check reply.
    /// </summary>
    private sealed class VendorServerListener : IDisposable
    {
        public sealed record Received(string Method, string Path, Dictionary<string, string?> Query, string Body)
        {
            public JsonElement Json => JsonDocument.Parse(Body).RootElement;
        }

        private readonly HttpListener _listener = new();
        public ConcurrentQueue<Received> Requests { get; } = new();
        public string Url { get; }

        public VendorServerListener()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}/check.php";
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            _ = Task.Run(ServeAsync);
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
                var body = await reader.ReadToEndAsync();
                var query = context.Request.QueryString.AllKeys.Where(k => k != null)
                    .ToDictionary(k => k!, k => context.Request.QueryString[k]);
                Requests.Enqueue(new Received(context.Request.HttpMethod, context.Request.Url!.AbsolutePath, query, body));
                var reply = Encoding.UTF8.GetBytes("{\"LatestAppVersion\":\"9.8.7\",\"ReleaseDate\":\"2030-01-02T00:00:00Z\"}");
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(reply);
                context.Response.Close();
            }
        }

        public async Task<Received> WaitForAsync(Func<Received, bool> match)
        {
            for (var waited = 0; waited < 10000; waited += 50)
            {
                var found = Requests.FirstOrDefault(match);
                if (found != null)
                    return found;
                await Task.Delay(50);
            }
            throw new TimeoutException("The listener received no matching request.");
        }

        public void Dispose() => _listener.Close();
    }

    private static bool IsErrorReport(VendorServerListener.Received r, string channel) =>
        r.Method == "POST" && r.Query.GetValueOrDefault("type") == "error" && r.Json.GetProperty("Channel").GetString() == channel;

    private static async Task<TestHost> StartHostAsync(VendorServerListener listener)
    {
        var host = new TestHost(new() { ["AdvancedSettings:TelemetryServerUrl"] = listener.Url });
        return await host.StartAsync();
    }

    private static async Task<string> InstanceIdAsync(TestHost host)
    {
        await using var scope = host.Scope();
        return await scope.ServiceProvider.GetRequiredService<BrameRixContext>().Settings
            .Where(s => s.Group == "Telemetry" && s.Name == "InstanceId").Select(s => s.Value).SingleAsync();
    }

    private static async Task SetSettingAsync(TestHost host, string name, string value)
    {
        await using var scope = host.Scope();
        var context = scope.ServiceProvider.GetRequiredService<BrameRixContext>();
        var row = await context.Settings.SingleAsync(s => s.Name == name);
        row.Value = value;
        await context.SaveChangesAsync();
    }

    private static T ScheduledTask<T>(TestHost host) where T : ScheduledTaskService =>
        host.Services.GetServices<IHostedService>().OfType<T>().Single();

    private static Task<ActionResult> ReportFromBrowser(TestHost host, string message)
    {
        var controller = ActivatorUtilities.CreateInstance<TelemetryController>(host.Services);
        controller.ControllerContext = new ControllerContext { HttpContext = new DefaultHttpContext() };
        return controller.ReportFrontendFailureAsync(new ReportFrontendFailureInputDto
        {
            ErrorType = "TypeError",
            Message = message,
            StackFrames = "at render (main.js:10:5)\nat tick (main.js:20:1)",
            Route = "/clusters",
            Browser = "Firefox 140",
            Comment = "it broke, write to ops@customer.example",
            IsUserInitiated = true,
        });
    }

    [Fact]
    public async Task FrontendFailure_IsSentSanitizedAsErrorReport()
    {
        using var listener = new VendorServerListener();
        using var host = await StartHostAsync(listener);

        var result = await ReportFromBrowser(host, "cannot reach 10.20.30.40");

        Assert.Equal(200, ((ObjectResult)result).StatusCode);
        var report = (await listener.WaitForAsync(r => IsErrorReport(r, "user-reported"))).Json;
        Assert.Equal("error", report.GetProperty("Type").GetString());
        Assert.Equal("TypeError", report.GetProperty("FailureType").GetString());
        Assert.Equal("route=/clusters; browser=Firefox 140; cannot reach [ip]", report.GetProperty("Message").GetString());
        Assert.Equal("at render (main.js:10:5)\nat tick (main.js:20:1)", report.GetProperty("StackFrames").GetString());
        Assert.Equal("it broke, write to [email]", report.GetProperty("UserComment").GetString());
        Assert.Equal(await InstanceIdAsync(host), report.GetProperty("InstanceId").GetString());
        Assert.Equal(Utils.GetAppVersion(), report.GetProperty("AppVersion").GetString());
        Assert.Matches("^[0-9a-f]{16}$", report.GetProperty("Fingerprint").GetString());
    }

    [Fact]
    public async Task ServerWarning_BecomesBackendReport_WithOneFingerprintPerPlace()
    {
        using var listener = new VendorServerListener();
        using var host = await StartHostAsync(listener);
        var logger = host.Services.GetRequiredService<ILoggerFactory>().CreateLogger("BrameRix.Services.SyncService");

        foreach (var seconds in new[] { 30, 45 })
        {
            try { throw new InvalidOperationException($"timed out after {seconds} s talking to admin@customer.example"); }
            catch (InvalidOperationException ex) { logger.LogWarning(ex, "Sync failed for {Host}", "sensor-1"); }
        }
        logger.LogInformation("Sync done for {Host}", "sensor-1");

        var first = (await listener.WaitForAsync(r => IsErrorReport(r, "backend") && r.Body.Contains("after 30 s"))).Json;
        var second = (await listener.WaitForAsync(r => IsErrorReport(r, "backend") && r.Body.Contains("after 45 s"))).Json;
        Assert.Equal("System.InvalidOperationException", first.GetProperty("FailureType").GetString());
        Assert.Equal("Sync failed for {Host}\ntimed out after 30 s talking to [email]", first.GetProperty("Message").GetString());
        Assert.Contains("BrameRix.Tests.TelemetryTests", first.GetProperty("StackFrames").GetString());
        Assert.Equal(first.GetProperty("Fingerprint").GetString(), second.GetProperty("Fingerprint").GetString());
        Assert.DoesNotContain(listener.Requests, r => r.Body.Contains("Sync done"));
    }

    [Fact]
    public async Task SnapshotTask_PostsDeploymentDetailsAndCounters()
    {
        using var listener = new VendorServerListener();
        using var host = await StartHostAsync(listener);

        await ScheduledTask<TelemetrySnapshotScheduledTask>(host).DoWorkAsync(CancellationToken.None);

        var request = await listener.WaitForAsync(r => r.Query.GetValueOrDefault("type") == "snapshot");
        var snapshot = request.Json;
        Assert.Equal("POST", request.Method);
        Assert.Equal("/check.php", request.Path);
        Assert.Equal("snapshot", snapshot.GetProperty("Type").GetString());
        Assert.Equal(1, snapshot.GetProperty("SchemaVersion").GetInt32());
        Assert.Equal(await InstanceIdAsync(host), snapshot.GetProperty("InstanceId").GetString());
        Assert.Equal(Utils.GetAppVersion(), snapshot.GetProperty("AppVersion").GetString());
        Assert.Equal(Utils.GetOsDescription(), snapshot.GetProperty("Os").GetString());
        Assert.Equal(0, snapshot.GetProperty("InstallAgeDays").GetInt32());
        // Counters collected on the fresh database: nothing onboarded, the seeded feeds are off.
        Assert.Equal(0, snapshot.GetProperty("Clusters").GetInt32());
        Assert.Equal(0, snapshot.GetProperty("ManagedHosts").GetInt32());
        Assert.Equal(0, snapshot.GetProperty("BuiltInFeedsEnabled").GetArrayLength());
        Assert.False(snapshot.GetProperty("AwsConnectorConfigured").GetBoolean());
    }

    [Fact]
    public async Task UpdateCheckTask_AsksServerAndStoresAnswer()
    {
        using var listener = new VendorServerListener();
        using var host = await StartHostAsync(listener);

        await ScheduledTask<CheckForAppUpdatesScheduledTask>(host).DoWorkAsync(CancellationToken.None);

        var request = Assert.Single(listener.Requests, r => r.Method == "GET");
        Assert.Equal("/check.php", request.Path);
        Assert.Equal(Utils.GetAppVersion(), request.Query["version"]);
        Assert.Equal(Utils.GetOsName(), request.Query["os"]);
        Assert.Equal(Utils.IsRunningInContainer().ToString(), request.Query["container"]);
        Assert.Equal(await InstanceIdAsync(host), request.Query["instance"]);
        Assert.True(request.Query.ContainsKey("id"));
        await using var scope = host.Scope();
        var stored = await scope.ServiceProvider.GetRequiredService<BrameRixContext>().Settings
            .Where(s => s.Name == "AppUpdatesCheckResults").Select(s => s.Value).SingleAsync();
        Assert.Contains("\"LatestAppVersion\":\"9.8.7\"", stored);
    }

    [Fact]
    public async Task StaleFilesTask_RemovesSshLeftoversOlderThanTheOperationTimeoutsAllow()
    {
        using var host = await new TestHost().StartAsync();
        // Longest timeout 2 h: files are stale after 3 h, with the hour of margin.
        await SetSettingAsync(host, "LongOperationTimeoutSeconds", "7200");
        var directory = Directory.CreateTempSubdirectory("bramerix_stale_").FullName;
        var now = DateTime.UtcNow;
        string KeyFile(char digit, double hoursOld)
        {
            var path = Path.Combine(directory, "bramerix_ssh_key_" + new string(digit, 64));
            File.WriteAllText(path, "key");
            File.SetLastWriteTimeUtc(path, now.AddHours(-hoursOld));
            return path;
        }
        var staleKey = KeyFile('a', 4);
        var recentKey = KeyFile('b', 2);
        var lookalike = KeyFile('C', 4);
        var staleFolder = Directory.CreateDirectory(Path.Combine(directory, "bramerix_ssh_cp_" + new string('d', 12))).FullName;
        Directory.SetLastWriteTimeUtc(staleFolder, now.AddHours(-4));

        var task = ScheduledTask<StaleTemporaryFilesScheduledTask>(host);
        task.TemporaryDirectory = directory;
        await task.DoWorkAsync(CancellationToken.None);

        Assert.False(File.Exists(staleKey));
        Assert.False(Directory.Exists(staleFolder));
        Assert.True(File.Exists(recentKey));
        Assert.True(File.Exists(lookalike));
        Directory.Delete(directory, recursive: true);
    }

    [Theory]
    [InlineData("environment")]
    [InlineData("settings")]
    public async Task OptedOut_NothingReachesServer(string how)
    {
        using var listener = new VendorServerListener();
        using var host = await StartHostAsync(listener);
        if (how == "settings")
        {
            await SetSettingAsync(host, "TelemetryEnabled", "false");
            await SetSettingAsync(host, "CheckForUpdatesEnabled", "false");
        }
        else
        {
            Environment.SetEnvironmentVariable(TelemetryOverrides.TelemetryOptOutVariable, " TRUE ");
            Environment.SetEnvironmentVariable(TelemetryOverrides.UpdateCheckOptOutVariable, "1");
        }
        try
        {
            await ReportFromBrowser(host, "opted out");
            host.Services.GetRequiredService<ILoggerFactory>().CreateLogger("BrameRix.Services.SyncService").LogWarning("Warning while opted out");
            await ScheduledTask<TelemetrySnapshotScheduledTask>(host).DoWorkAsync(CancellationToken.None);
            await ScheduledTask<CheckForAppUpdatesScheduledTask>(host).DoWorkAsync(CancellationToken.None);
            await Task.Delay(1500);
        }
        finally
        {
            Environment.SetEnvironmentVariable(TelemetryOverrides.TelemetryOptOutVariable, null);
            Environment.SetEnvironmentVariable(TelemetryOverrides.UpdateCheckOptOutVariable, null);
        }

        // Reports of warnings logged at start, before opting out, may still arrive.
        Assert.DoesNotContain(listener.Requests, r => r.Method == "GET" || r.Query.GetValueOrDefault("type") == "snapshot" || r.Body.Contains("opted out"));
    }

    [Theory]
    [InlineData("1", true)]
    [InlineData(" TRUE ", true)]
    [InlineData("yes", false)]
    [InlineData("01", false)]
    [InlineData("", false)]
    public void OptOutVariable_AcceptsOnlyOneOrTrue(string value, bool optedOut)
    {
        Environment.SetEnvironmentVariable(TelemetryOverrides.TelemetryOptOutVariable, value);
        try
        {
            Assert.Equal(optedOut, TelemetryOverrides.TelemetryOptedOut());
        }
        finally
        {
            Environment.SetEnvironmentVariable(TelemetryOverrides.TelemetryOptOutVariable, null);
        }
    }

    [Theory]
    [InlineData(null, "")]
    [InlineData("key -----BEGIN OPENSSH PRIVATE KEY-----\nAAAA\n-----END OPENSSH PRIVATE KEY----- end", "key [private key] end")]
    [InlineData("Authorization: Bearer abc.def-123", "Authorization: Bearer [redacted]")]
    [InlineData("jwt eyJhbGciOiJIUzI1NiJ9.eyJzdWIiOiIxIn0.c2ln here", "jwt [token] here")]
    [InlineData("ansible_ssh_pass=hunter2 apiKey: abc {\"password\": \"p w\"} ?token=t&x=1", "ansible_ssh_pass=[redacted] apiKey: [redacted] {\"password\": [redacted]} ?token=[redacted]&x=1")]
    [InlineData("GET https://bob:s3cret@feeds.example/x", "GET https://[redacted]@feeds.example/x")]
    [InlineData("mail ops@customer.example now", "mail [email] now")]
    [InlineData("from 192.168.1.20 and fe80::1 and 2001:db8:0:0:0:0:0:1 at 12:30:45 v1.2.3", "from [ip] and [ip] and [ip] at 12:30:45 v1.2.3")]
    [InlineData("in /home/alice/app.cs and C:\\Users\\bob\\x", "in /home/[user]/app.cs and C:\\Users\\[user]\\x")]
    [InlineData("at BrameRix.Services.Foo.Bar() in Foo.cs:line 42", "at BrameRix.Services.Foo.Bar() in Foo.cs:line 42")]
    public void Sanitizer_StripsSecretsAndPersonalData(string? text, string expected)
    {
        Assert.Equal(expected, new TelemetrySanitizer().Sanitize(text));
    }

    [Fact]
    public void Sanitizer_MasksExtraSecretsLongestFirst()
    {
        var sanitized = new TelemetrySanitizer().Sanitize("login pw1 then pw1234 done", new[] { "pw1", "pw1234", " " });

        Assert.Equal("login [secret] then [secret] done", sanitized);
    }
}
