/*
 * The schema-version chain at start: a database in the shape of the 3.1.0 schema is upgraded to
 * 3.2.0 when the program's start code runs on it, and a version outside the chain stops the start
 * with the code's message. The database comes from the program's own start code (TestHost), which
 * creates the 3.2.0 schema from the model; what the 3.1.0 -> 3.2.0 step converts is then put back
 * in its older form and version 3.1.0 recorded in place of 3.2.0.
 */
using BrameRix.Data;
using BrameRix.Infrastructure;
using BrameRix.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace BrameRix.Tests;

public class DatabaseUpgradeTests
{
    private const string UpgradeChangedBy = "System: Upgrade to v3.2.0";

    private static IDSRule Rule(long sid, string action, string? storedAction) => new()
    {
        SignatureSourceCode = $"{action} tcp $HOME_NET any -> $EXTERNAL_NET any (msg:\"upgrade test\"; sid:{sid}; rev:1;)",
        SignatureAction = storedAction,
        SignatureId = sid,
        SignatureRev = 1,
        CreatedAt = DateTime.UtcNow,
        UpdatedAt = DateTime.UtcNow,
    };

    private static async Task RecordOnlyVersionAsync(BrameRixContext context, string version)
    {
        await context.Database.ExecuteSqlRawAsync("DELETE FROM `database_version_history`");
        await context.Database.ExecuteSqlAsync($"INSERT INTO `database_version_history` (`Version`, `UpdatedAt`) VALUES ({version}, {DateTime.UtcNow})");
    }

    [Fact]
    public async Task StartUpgradesA310DatabaseTo320()
    {
        using var host = await new TestHost().StartAsync();
        var longAgo = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        await using (var scope = host.Scope())
        {
            var context = scope.ServiceProvider.GetRequiredService<BrameRixContext>();

            // The 3.1.0 form of the rule values: a stored action that differs from the rule text,
            // with no override (kept as an override by the step); a stored action the user last
            // reset to the text's default (the text's action is taken); one that matches its text.
            context.IDSRules.AddRange(Rule(9000001, "alert", "drop"), Rule(9000002, "alert", "drop"), Rule(9000003, "alert", "alert"));
            context.RuleChanges.Add(new RuleChange
            {
                SignatureId = 9000002, SignatureRev = 1, ChangesCorrelationId = Guid.NewGuid(),
                ChangeType = RuleChangeType.RuleRevisionUpdated, ChangedItem = RuleChangedItem.ActionOverrideSettings,
                OldValue = "drop", NewValue = "Reseted To Default: alert", CreatedBy = "admin", CreatedAt = longAgo,
            });
            await context.SaveChangesAsync();

            // An override column whose collation differs from the column it overrides, feeds that
            // still carry the hash of their last download, and settings dated long ago.
            await context.Database.ExecuteSqlRawAsync(
                "ALTER TABLE `IDSRules` MODIFY `SignatureActionOverride` varchar(255) CHARACTER SET utf8mb4 COLLATE utf8mb4_bin NULL");
            await context.Database.ExecuteSqlAsync($"UPDATE `Feeds` SET `LastDownloadedVersionHash` = {"0123456789abcdef"}");
            await context.Database.ExecuteSqlAsync($"UPDATE `Settings` SET `CreatedAt` = {longAgo}");
            await RecordOnlyVersionAsync(context, "3.1.0");
        }

        var upgradeStartedAt = DateTime.UtcNow.AddSeconds(-1);
        await host.StartAsync();

        await using (var scope = host.Scope())
        {
            var context = scope.ServiceProvider.GetRequiredService<BrameRixContext>();

            Assert.Equal(["3.1.0", "3.2.0"], await context.DatabaseVersionHistories.Select(h => h.Version).OrderBy(v => v).ToListAsync());

            var collations = await context.Database.SqlQuery<string>($"""
                SELECT COLLATION_NAME AS Value FROM information_schema.COLUMNS
                WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = {"IDSRules"}
                  AND COLUMN_NAME IN ({"SignatureAction"}, {"SignatureActionOverride"})
                """).ToListAsync();
            Assert.Single(collations.Distinct());

            var rules = await context.IDSRules.Where(r => r.SignatureId >= 9000001 && r.SignatureId <= 9000003)
                .OrderBy(r => r.SignatureId).Select(r => new { r.SignatureAction, r.SignatureActionOverride }).ToListAsync();
            Assert.Equal(new { SignatureAction = (string?)"alert", SignatureActionOverride = (string?)"drop" }, rules[0]);
            Assert.Equal(new { SignatureAction = (string?)"alert", SignatureActionOverride = (string?)null }, rules[1]);
            Assert.Equal(new { SignatureAction = (string?)"alert", SignatureActionOverride = (string?)null }, rules[2]);

            var history = await context.RuleChanges.Where(c => c.CreatedBy == UpgradeChangedBy)
                .OrderBy(c => c.SignatureId).Select(c => new { c.SignatureId, c.ChangedItem, c.OldValue, c.NewValue }).ToListAsync();
            Assert.Equal(
                [
                    new { SignatureId = 9000001L, ChangedItem = RuleChangedItem.ActionOverrideSettings, OldValue = (string?)null, NewValue = (string?)"drop" },
                    new { SignatureId = 9000002L, ChangedItem = RuleChangedItem.ActionOverrideSettings, OldValue = (string?)"drop", NewValue = (string?)null },
                ],
                history);

            Assert.All(await context.Feeds.Select(f => f.LastDownloadedVersionHash).ToListAsync(), Assert.Null);
            Assert.All(await context.Settings.Select(s => s.CreatedAt).ToListAsync(), createdAt => Assert.True(createdAt >= upgradeStartedAt));
        }
    }

    [Fact]
    public async Task StartUpgradesA300DatabaseHopByHop()
    {
        // The 3.0.0 form: the configuration tables have no creation and change times yet, and the
        // tables 3.1.0 added are missing.
        string[] datedColumns = ["ConfGroups.CreatedAt", "ConfGroups.UpdatedAt", "Hosts.CreatedAt", "Hosts.UpdatedAt",
            "Clusters.CreatedAt", "Clusters.UpdatedAt", "ConfigurationProfiles.CreatedAt", "Users.CreatedAt", "Settings.CreatedAt"];
        string[] tablesOf310 = ["DeploymentTemplateInstanceRelationship", "DeploymentTemplateHostRelationship",
            "DeploymentTemplateConfGroupRelationship", "HostServiceInstances", "DataProtectionKeys"];
        using var host = await new TestHost().StartAsync();
        await using (var scope = host.Scope())
        {
            var context = scope.ServiceProvider.GetRequiredService<BrameRixContext>();
            foreach (var column in datedColumns.Select(c => c.Split('.')))
                await context.Database.ExecuteSqlRawAsync($"ALTER TABLE `{column[0]}` DROP COLUMN `{column[1]}`");
            foreach (var table in tablesOf310)
                await context.Database.ExecuteSqlRawAsync($"DROP TABLE `{table}`");
            await RecordOnlyVersionAsync(context, "3.0.0");
        }

        var upgradeStartedAt = DateTime.UtcNow.AddSeconds(-1);
        await host.StartAsync();

        await using (var scope = host.Scope())
        {
            var context = scope.ServiceProvider.GetRequiredService<BrameRixContext>();
            Assert.Equal(["3.0.0", "3.1.0", "3.2.0"], await context.DatabaseVersionHistories.Select(h => h.Version).OrderBy(v => v).ToListAsync());
            Assert.Equal(tablesOf310.Length, await context.Database.SqlQuery<int>($"""
                SELECT COUNT(*) AS Value FROM information_schema.TABLES
                WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME IN ({tablesOf310[0]}, {tablesOf310[1]}, {tablesOf310[2]}, {tablesOf310[3]}, {tablesOf310[4]})
                """).SingleAsync());
            Assert.All(await context.Settings.Select(s => s.CreatedAt).ToListAsync(), createdAt => Assert.True(createdAt >= upgradeStartedAt));
            Assert.All(await context.ConfigurationProfiles.Select(p => p.CreatedAt).ToListAsync(), createdAt => Assert.True(createdAt >= upgradeStartedAt));
        }
    }

    [Fact]
    public async Task StartStopsOnAVersionOutsideTheChain()
    {
        using var host = await new TestHost().StartAsync();
        await using (var scope = host.Scope())
            await RecordOnlyVersionAsync(scope.ServiceProvider.GetRequiredService<BrameRixContext>(), "1.0.0");

        var error = await Assert.ThrowsAsync<StartupConfigurationException>(host.StartAsync);

        Assert.Equal("The current database scheme version 1.0.0 is not supported by auto migration.", error.Message);
    }
}
