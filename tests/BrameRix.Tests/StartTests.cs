/*
 * The start: a fresh database gets the schema, the schema version row and the seeded defaults, a
 * second start on it seeds nothing twice, an SSH key file an interrupted run left in the temporary
 * directory is removed, and a bad configuration stops the program with the
 * configuration message and a non-zero exit code.
 */
using BrameRix.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System.Security.Cryptography;

namespace BrameRix.Tests;

public class StartTests
{
    [Fact]
    public async Task FreshDatabaseGetsSchemaVersionAndDefaultsOnce()
    {
        using var host = new TestHost();
        var leftoverKey = Path.Combine(Path.GetTempPath(), "bramerix_ssh_key_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant());
        await File.WriteAllTextAsync(leftoverKey, "key");
        File.SetLastWriteTimeUtc(leftoverKey, DateTime.UtcNow.AddHours(-3));
        await host.StartAsync();
        Assert.False(File.Exists(leftoverKey));

        async Task<(int profiles, int feeds, int settings, int permissions, int roles, List<string> versions)> CountAsync()
        {
            await using var scope = host.Scope();
            var context = scope.ServiceProvider.GetRequiredService<BrameRixContext>();
            return (await context.ConfigurationProfiles.CountAsync(), await context.Feeds.CountAsync(),
                await context.Settings.CountAsync(), await context.Permissions.CountAsync(), await context.Roles.CountAsync(),
                await context.DatabaseVersionHistories.Select(v => v.Version).ToListAsync());
        }

        var first = await CountAsync();
        Assert.Equal(["3.2.0"], first.versions);
        Assert.Equal(4, first.profiles);
        Assert.Equal(12, first.feeds);
        Assert.True(first.settings > 0 && first.permissions > 0 && first.roles > 0);

        await host.StartAsync();
        var second = await CountAsync();
        Assert.Equal(first, second with { versions = first.versions });
        Assert.Equal(["3.2.0"], second.versions);

        var client = host.CreateClient();
        var swagger = await client.GetAsync("/swagger/v1/swagger.json");
        Assert.True(swagger.IsSuccessStatusCode, $"swagger answered {swagger.StatusCode}");
        var index = await client.GetStringAsync("/");
        Assert.Contains("<base href=\"/\">", index);
    }

    [Theory]
    [InlineData("\"EncryptionKey\": \"short\",", "Encryption key must be a hexadecimal string")]
    [InlineData("", "Invalid configuration in Database section")]
    public async Task BadConfigurationStopsWithMessage(string encryptionKeyLine, string expectedInMessage)
    {
        var database = expectedInMessage.Contains("Database") ? "" : "\"Database\": { \"Host\": \"127.0.0.1\", \"Name\": \"x\", \"Username\": \"x\" },";
        var configFile = Path.Combine(Directory.CreateTempSubdirectory("bramerix_config_").FullName, "config.json");
        await File.WriteAllTextAsync(configFile, "{ " + database + encryptionKeyLine + " \"Hosting\": { \"URL\": \"http://127.0.0.2:5098\" } }");

        var error = new StringWriter();
        var originalError = Console.Error;
        Console.SetError(error);
        int exitCode;
        try
        {
            exitCode = await Program.Main(["--config", configFile]);
        }
        finally
        {
            Console.SetError(originalError);
        }

        Assert.NotEqual(0, exitCode);
        Assert.Contains("configuration settings are not valid", error.ToString());
        Assert.Contains(expectedInMessage, error.ToString());
    }
}
