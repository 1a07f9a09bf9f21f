/*
 * Starts the program as its start does, on a fresh MariaDB database of its own: the real Startup
 * and container, then Program.PrepareDatabaseAsync (schema, version row, seeded defaults, licence
 * state). The database server is the one .ci/run started; Database__Host, Database__Port,
 * Database__Username and Database__Password override the defaults below.
 */
using BrameRix;
using BrameRix.Data;
using BrameRix.Dtos.UserDtos;
using BrameRix.Models;
using BrameRix.Services.Interfaces;
using BrameRix.Services.RBAC;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace BrameRix.Tests;

public class TestHost : WebApplicationFactory<Program>
{
    public string DatabaseName { get; }
    public string WorkDirectory { get; } = Directory.CreateTempSubdirectory("bramerix_test_").FullName;
    private readonly Dictionary<string, string?> _settings;

    /// <summary>
    /// A databaseName of another host starts this one on that host's database.
    /// </summary>
    public TestHost(Dictionary<string, string?>? settings = null, string? databaseName = null)
    {
        DatabaseName = databaseName ?? "bramerix_test_" + Guid.NewGuid().ToString("N")[..12];
        _settings = new Dictionary<string, string?>
        {
            ["Database:Host"] = Environment.GetEnvironmentVariable("Database__Host") ?? "127.0.0.1",
            ["Database:Port"] = Environment.GetEnvironmentVariable("Database__Port") ?? "3306",
            ["Database:Username"] = Environment.GetEnvironmentVariable("Database__Username") ?? "bramerix",
            ["Database:Password"] = Environment.GetEnvironmentVariable("Database__Password") ?? "bramerix",
            ["Database:Name"] = DatabaseName,
            ["Hosting:URL"] = "http://127.0.0.2:5099",
            ["EncryptionKey"] = "00112233445566778899aabbccddeeff00112233445566778899aabbccddeeff",
            ["Logging:LogFile"] = Path.Combine(WorkDirectory, "bramerix.log"),
            ["AdvancedSettings:AnsiblePlaybooksPath"] = Path.Combine(SourceDirectory, "resources", "ansible", "playbook.yml"),
            ["AdvancedSettings:AnsiblePlaybookBinaryPath"] = Path.Combine(RepositoryDirectory, "stubs", "ansible-playbook"),
            ["AdvancedSettings:GeneratedFileCachePath"] = Path.Combine(WorkDirectory, "cache"),
            // Telemetry is seeded on: reports, snapshots and update checks go to a closed loopback
            // port (discard), never to the vendor. TelemetryTests point it at their own listener.
            ["AdvancedSettings:TelemetryServerUrl"] = "http://127.0.0.1:9/check.php",
        };
        foreach (var setting in settings ?? new())
            _settings[setting.Key] = setting.Value;
    }

    /// <summary>
    /// The configuration the host starts with, keys in the "Section:Key" form.
    /// </summary>
    public IReadOnlyDictionary<string, string?> Settings => _settings;

    public static string RepositoryDirectory
    {
        get
        {
            var directory = new DirectoryInfo(AppContext.BaseDirectory);
            while (directory != null && !Directory.Exists(Path.Combine(directory.FullName, "stubs")))
                directory = directory.Parent;
            return directory!.FullName;
        }
    }

    public static string SourceDirectory => Path.Combine(RepositoryDirectory, "src");

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseContentRoot(SourceDirectory);
        builder.ConfigureAppConfiguration((_, configuration) => configuration.AddInMemoryCollection(_settings));
    }

    /// <summary>
    /// Runs the program's own preparation of the database, as the start does before serving.
    /// </summary>
    public async Task<TestHost> StartAsync()
    {
        await Program.PrepareDatabaseAsync(Services);
        return this;
    }

    public AsyncServiceScope Scope() => Services.CreateAsyncScope();

    /// <summary>
    /// Adds an enabled user with the Admin role through the users service, as the add action
    /// would, and returns its id.
    /// </summary>
    public async Task<long> AddAdminUserAsync(string userName, string password, string? email = null)
    {
        await using var scope = Scope();
        var adminRoleId = await scope.ServiceProvider.GetRequiredService<BrameRixContext>().Roles
            .Where(r => r.Name == BuiltInRolesList.Admin.Name).Select(r => r.Id).SingleAsync();
        var added = await scope.ServiceProvider.GetRequiredService<IUserService>().AddUserAsync(new UserInputDto
        {
            UserName = userName,
            Email = email,
            Password = password,
            Status = UserStatus.Enabled,
            Roles = [adminRoleId]
        });
        Assert.True(added.Success, added.ErrorSummary);
        return added.Data!.Id;
    }

    protected override void Dispose(bool disposing)
    {
        try
        {
            using var scope = Services.CreateScope();
            scope.ServiceProvider.GetRequiredService<BrameRixContext>().Database.EnsureDeleted();
        }
        catch (Exception)
        {
        }
        base.Dispose(disposing);
    }
}
