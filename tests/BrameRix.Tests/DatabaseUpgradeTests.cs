/*
 * The schema-version chain at start: a database in the shape of the 3.1.0 schema is upgraded to
 * 3.2.0 by DatabaseUtils, and a version outside the chain stops with the code's message. The
 * database comes from the program's own start code (TestHost), which creates the 3.2.0 schema from
 * the model; the parts the 3.1.0 -> 3.2.0 step converts are then put back in their older form.
 */
using BrameRix.Data;
using BrameRix.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BrameRix.Tests;

public class DatabaseUpgradeTests
{
    private const string UpgradeChangedBy = "System: Upgrade to v3.2.0";

    [Fact]
    public async Task UpgradesA310DatabaseTo320()
    {
        using var host = await new TestHost().StartAsync();
        await using var scope = host.Scope();
        var provider = scope.ServiceProvider;
        var context = provider.GetRequiredService<BrameRixContext>();
        var logger = provider.GetRequiredService<ILogger<DatabaseUpgradeTests>>();

        // A rule whose stored action differs from the action its text says, with no override: the
        // 3.1.0 form, where the stored values and the overrides were not yet separated.
        context.IDSRules.Add(new IDSRule
        {
            SignatureSourceCode = "alert tcp $HOME_NET any -> $EXTERNAL_NET any (msg:\"upgrade test\"; sid:9000001; rev:1;)",
            SignatureAction = "drop",
            SignatureId = 9000001,
            SignatureRev = 1,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow,
        });
        await context.SaveChangesAsync();

        // An override column whose collation differs from the column it overrides.
        await context.Database.ExecuteSqlRawAsync(
            "ALTER TABLE `IDSRules` MODIFY `SignatureActionOverride` varchar(255) CHARACTER SET utf8mb4 COLLATE utf8mb4_bin NULL");

        // Feeds that still carry the hash of their last download, and settings dated long ago.
        await context.Database.ExecuteSqlAsync($"UPDATE `Feeds` SET `LastDownloadedVersionHash` = {"0123456789abcdef"}");
        var longAgo = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        await context.Database.ExecuteSqlAsync($"UPDATE `Settings` SET `CreatedAt` = {longAgo}");

        // Version 3.1.0 recorded, as a 3.1.0 database has it.
        await context.Database.ExecuteSqlRawAsync("DELETE FROM `database_version_history`");
        await context.Database.ExecuteSqlAsync($"INSERT INTO `database_version_history` (`Version`, `UpdatedAt`) VALUES ({"3.1.0"}, {DateTime.UtcNow})");
        context.ChangeTracker.Clear();

        var upgradeStartedAt = DateTime.UtcNow.AddSeconds(-1);
        var result = await DatabaseUtils.UpgradeDatabaseSchemaToTargetVersionAsync(context, new Version("3.2.0"), provider, logger);

        Assert.True(result.Success, result.ErrorSummary);
        context.ChangeTracker.Clear();

        // 3.2.0 recorded.
        Assert.Equal(new Version("3.2.0"), await DatabaseUtils.GetCurrentDatabaseSchemaVersionAsync(context));
        Assert.Contains(await context.DatabaseVersionHistories.Select(h => h.Version).ToListAsync(), v => v == "3.2.0");

        // The override column has the character set and collation of the column it overrides.
        var collations = await context.Database.SqlQuery<string>($"""
            SELECT COLLATION_NAME AS Value FROM information_schema.COLUMNS
            WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = {"IDSRules"}
              AND COLUMN_NAME IN ({"SignatureAction"}, {"SignatureActionOverride"})
            """).ToListAsync();
        Assert.Equal(2, collations.Count);
        Assert.Equal(collations[0], collations[1]);

        // The rule still deploys its stored action, and the upgrade wrote its history.
        var rule = await context.IDSRules.SingleAsync(r => r.SignatureId == 9000001);
        Assert.Equal("drop", rule.SignatureActionOverride ?? rule.SignatureAction);
        Assert.True(await context.RuleChanges.AnyAsync(c =>
            c.SignatureId == 9000001 && c.CreatedBy == UpgradeChangedBy && c.ChangedItem == RuleChangedItem.ActionOverrideSettings));

        // The feeds' download hashes are cleared.
        Assert.All(await context.Feeds.Select(f => f.LastDownloadedVersionHash).ToListAsync(), hash => Assert.Null(hash));

        // The settings, with no evidence of an earlier change, are dated at the upgrade.
        Assert.All(await context.Settings.Select(s => s.CreatedAt).ToListAsync(), createdAt => Assert.True(createdAt >= upgradeStartedAt));
    }

    [Fact]
    public async Task AnUnsupportedVersionStopsWithTheCodesMessage()
    {
        using var host = await new TestHost().StartAsync();
        await using var scope = host.Scope();
        var provider = scope.ServiceProvider;
        var context = provider.GetRequiredService<BrameRixContext>();
        var logger = provider.GetRequiredService<ILogger<DatabaseUpgradeTests>>();

        await context.Database.ExecuteSqlRawAsync("DELETE FROM `database_version_history`");
        await context.Database.ExecuteSqlAsync($"INSERT INTO `database_version_history` (`Version`, `UpdatedAt`) VALUES ({"1.0.0"}, {DateTime.UtcNow})");

        var result = await DatabaseUtils.UpgradeDatabaseSchemaToTargetVersionAsync(context, new Version("3.2.0"), provider, logger);

        Assert.False(result.Success);
        Assert.Equal("The current database scheme version 1.0.0 is not supported by auto migration.", result.ErrorSummary);
        Assert.Equal(new Version("1.0.0"), await DatabaseUtils.GetCurrentDatabaseSchemaVersionAsync(context));
    }
}
