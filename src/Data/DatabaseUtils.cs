/*
 * Advances the database schema one release at a time until it reaches a requested version.
 * UpgradeDatabaseSchemaToTargetVersionAsync loops: it reads the highest recorded version from the
 * version history table and picks the next entry in the ordered version list. It checks that both
 * versions are supported, runs that pair's SQL script, then the pair's code migration, saves, and
 * records the new version. It then reads the version again to confirm progress before starting the
 * next hop. Every failure comes back as an unsuccessful ServiceResponse, except unreadable version
 * rows, which throw to stop startup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BrameRix.Data.DatabaseMigrationFunctions;
using BrameRix.Data.SqlMigrationScripts;
using BrameRix.Infrastructure;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameRix.Data;

public static class DatabaseUtils
{

    /// <summary>
    /// Migration steps keyed by a pair of adjacent versions from databaseSchemaVersionList. Each
    /// value holds the SQL script for that hop and a code function that runs after it. The upgrade
    /// loop aborts when a pair has no entry, has a blank script or has a null function, so every
    /// adjacent pair in the list needs all three.
    /// </summary>
    private static Dictionary<(Version currentVersion, Version targetVersion), (string migrationSqlCode, DatabaseMigrationFunctions.MigrationFunction? codeFunction)>
        versionToVersionMigrationCode = new()
        {
            {(new Version("2.3.0"),new Version("2.4.0")),(SqlMigrationScripts.SqlMigrationScripts.v2_3_0_to_2_4_0,
                async (BrameRixContext dbContext, IServiceProvider serviceProvider, ILogger logger)=>
                {
                    // This hop has no data migration, but it still needs a function, because a
                    // null one aborts the upgrade. Returning true lets the loop go on to record
                    // the version.
                    return true;
                })},
            {(new Version("2.4.0"),new Version("2.5.0")) ,(SqlMigrationScripts.SqlMigrationScripts.v2_4_0_to_2_5_0,
                async (BrameRixContext dbContext, IServiceProvider serviceProvider, ILogger logger)=>
                    {
                        return true;
                    })},
            {(new Version("2.5.0"),new Version("2.6.0")) ,(SqlMigrationScripts.SqlMigrationScripts.v2_5_0_to_2_6_0,
                async (BrameRixContext dbContext, IServiceProvider serviceProvider, ILogger logger)=>
                    {
                        return true;
                    })},
            {(new Version("2.6.0"),new Version("2.7.0")) ,(SqlMigrationScripts.SqlMigrationScripts.v2_6_0_to_2_7_0,
                async (BrameRixContext dbContext, IServiceProvider serviceProvider, ILogger logger)=>
                {
                    return true;
                })},
            {(new Version("2.7.0"),new Version("2.8.0")) ,(SqlMigrationScripts.SqlMigrationScripts.v2_7_0_to_2_8_0,
                async (BrameRixContext context, IServiceProvider serviceProvider, ILogger logger)=>
                    {
                        // From this hop on, the data-migration work is delegated to
                        // DatabaseMigrationFunctions. Its boolean result decides whether the new
                        // version gets recorded.
                        return await DatabaseMigrationFunctions.DatabaseMigrationFunctions.From__V2_7_0__To__V2_8_0(context, serviceProvider, logger);
                    })},
            {(new Version("2.8.0"),new Version("2.9.0")) ,(SqlMigrationScripts.SqlMigrationScripts.v2_8_0_to_2_9_0,
                async (BrameRixContext context, IServiceProvider serviceProvider, ILogger logger)=>
                {
                    return await DatabaseMigrationFunctions.DatabaseMigrationFunctions.From__V2_8_0__To__V2_9_0(context, serviceProvider, logger);
                })},
            {(new Version("2.9.0"),new Version("3.0.0")), (SqlMigrationScripts.SqlMigrationScripts.v2_9_0_to_3_0_0,
                async (BrameRixContext context, IServiceProvider serviceProvider, ILogger logger)=>
                {
                    return await DatabaseMigrationFunctions.DatabaseMigrationFunctions.From__V2_9_0__To__V3_0_0(context, serviceProvider, logger);
                })},
            {(new Version("3.0.0"),new Version("3.1.0")) ,(SqlMigrationScripts.SqlMigrationScripts.v3_0_0_to_3_1_0,
                async (BrameRixContext context, IServiceProvider serviceProvider, ILogger logger)=>
                {
                    return await DatabaseMigrationFunctions.DatabaseMigrationFunctions.From__V3_0_0__To__V3_1_0(context, serviceProvider, logger);
                })},
            {(new Version("3.1.0"),new Version("3.2.0")) ,(SqlMigrationScripts.SqlMigrationScripts.v3_1_0_to_3_2_0,
                async (BrameRixContext context, IServiceProvider serviceProvider, ILogger logger)=>
                {
                    return await DatabaseMigrationFunctions.DatabaseMigrationFunctions.From__V3_1_0__To__V3_2_0(context, serviceProvider, logger);
                })}
        };

    /// <summary>
    /// Ordered, ascending chain of supported schema versions; the next version is always the entry
    /// after the current one. Matching uses Version equality, so a stored "3.1" would not match
    /// "3.1.0": the component count must be the same.
    /// </summary>
    private static List<Version> databaseSchemaVersionList = new()
    {
        new Version("2.3.0"),
        new Version("2.4.0"),
        new Version("2.5.0"),
        new Version("2.6.0"),
        new Version("2.7.0"),
        new Version("2.8.0"),
        new Version("2.9.0"),
        new Version("3.0.0"),
        new Version("3.1.0"),
        new Version("3.2.0"),
    };

    /// <summary>
    /// The newest schema version, the one a new database is created at.
    /// </summary>
    public static Version LatestDatabaseSchemaVersion => databaseSchemaVersionList.Last();

    /// <summary>
    /// Used only in log and exception text. The insert in RecordSchemaVersionAsync spells the table
    /// name out itself, so a rename must change both places.
    /// </summary>
    private const string DatabaseVersionHistoryTableName = "database_version_history";

    /// <summary>
    /// Checks database schema version and returns true if automatic migration can migrate
    /// the current version to the target version
    /// </summary>
    public static ServiceResponse<bool> IsDatabaseSchemaAutoMigrationSupported(BrameRixContext dbcontext, Version currentDatabaseSchemaVersion,
        Version targetDatabaseSchemaVersion, ILogger _logger)
    {
        // Both versions must appear in the ordered list. A version outside it means there is no
        // known chain of scripts from it.
        if (!databaseSchemaVersionList.Contains(currentDatabaseSchemaVersion))
        {
            _logger.LogError(
                "The current database scheme version {CurrentVersion} is not supported by auto migration, please migrate your database schema manually by following the upgrade docs at: https://www.bramerix.example/docs/upgrade/index.html .",
                currentDatabaseSchemaVersion
            );
            // The summary is what the upgrade loop passes back to its caller when this check
            // fails.
            return new ServiceResponse<bool>(false, ResponseStatus.BackendError,
                $"The current database scheme version {currentDatabaseSchemaVersion} is not supported by auto migration.");
        }

        if (!databaseSchemaVersionList.Contains(targetDatabaseSchemaVersion))
        {
            _logger.LogError(
                "The target scheme version {TargetDatabaseSchemaVersion} is not supported by auto migration, please migrate your database schema manually by following the upgrade docs at: https://www.bramerix.example/docs/upgrade/index.html .",
                targetDatabaseSchemaVersion
            );
            return new ServiceResponse<bool>(false, ResponseStatus.BackendError,
                $"The target scheme version {targetDatabaseSchemaVersion} is not supported by auto migration.");
        }

        return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
    }

    /// <summary>
    /// Upgrades the database schema to the target version
    /// </summary>
    public static async Task<ServiceResponse<bool>> UpgradeDatabaseSchemaToTargetVersionAsync(BrameRixContext dbcontext,
        Version
            targetSchemaVersion, IServiceProvider serviceProvider, ILogger _logger)
    {
        // Runs the upgrade with the built-in migration table. The internal overload below accepts
        // any table with the same shape.
        return await UpgradeDatabaseSchemaToTargetVersionAsync(dbcontext,
            targetSchemaVersion, serviceProvider, _logger, versionToVersionMigrationCode);
    }

    internal static async Task<ServiceResponse<bool>> UpgradeDatabaseSchemaToTargetVersionAsync(BrameRixContext dbcontext,
        Version
        targetSchemaVersion, IServiceProvider serviceProvider, ILogger _logger, Dictionary<(Version currentVersion, Version targetVersion), (string migrationSqlCode, DatabaseMigrationFunctions.MigrationFunction? codeFunction)> migrationCode)
    {
        // The loop below makes one hop per pass and reads the version again from the database each
        // time. It never keeps its own counter, so the history table stays the only source of the
        // current version.
        _logger.LogDebug("Running UpgradeDatabaseSchemaToTargetVersion with target schema version: {Version}", targetSchemaVersion);

        Version? currentSchemaVersion;
        do
        {
            currentSchemaVersion = await GetCurrentDatabaseSchemaVersionAsync(dbcontext);
            // Null means the history table has no rows at all.
            // GetCurrentDatabaseSchemaVersionAsync throws instead of returning null when rows
            // exist but can't be parsed.
            if (currentSchemaVersion == null)
            {
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError,
                    "Couldn't get the current database schema version, please make sure that your database was properly initialized.");
            }

            // This is the only successful exit. For example, current 3.2.0 with target 3.1.0
            // returns success at once and runs nothing.
            if (currentSchemaVersion >= targetSchemaVersion)
            {
                return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
            }

            // For example, current 2.9.0 has index 6, so the next version is index 7, 3.0.0. A
            // current version missing from the list gives index -1, so the next version is the
            // first entry, 2.3.0; the support check below then rejects the current version.
            var nextSchemaVersion =
                databaseSchemaVersionList.ElementAtOrDefault(
                    databaseSchemaVersionList.IndexOf(currentSchemaVersion) + 1);

            // This is reached when the current version is the last list entry but still below the
            // target. For example, current 3.2.0 gives index 10, past the end, so the result is
            // null.
            if (nextSchemaVersion == null)
            {
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError,
                    $"Couldn't find the database schema version that comes after {currentSchemaVersion}.");
            }

            var isSupportedResult =
                IsDatabaseSchemaAutoMigrationSupported(dbcontext, currentSchemaVersion, nextSchemaVersion, _logger);

            // Passes the check's own status and summary through unchanged.
            if (!isSupportedResult.Success)
            {
                return new ServiceResponse<bool>(false, isSupportedResult.StatusCode,
                    isSupportedResult.ErrorSummary);
            }

            // When no key matches, FirstOrDefault yields the default tuple. Both parts are then
            // null, and the two checks below catch that.
            var (migrationSqlCode, codeFunction) =
                migrationCode.Where(x =>
                        x.Key.currentVersion == currentSchemaVersion && x.Key.targetVersion == nextSchemaVersion)
                    .Select(x => x.Value).FirstOrDefault();

            if (string.IsNullOrWhiteSpace(migrationSqlCode))
            {
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError,
                    $"Couldn't find the database schema sql update script from version {currentSchemaVersion} to version {nextSchemaVersion}.");
            }

            if (codeFunction == null)
            {
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError,
                    $"Couldn't find the database schema code update function from version {currentSchemaVersion} to version {nextSchemaVersion}.");
            }

            _logger.LogInformation("Running Database SQL migration code from version {FromVersion} to version {ToVersion} .", currentSchemaVersion, nextSchemaVersion);
            try
            {
                // DELIMITER lines are a mysql client convention that the server doesn't accept.
                // They are stripped, and "END //" becomes "END", so the script can run as one raw
                // command.
                migrationSqlCode = migrationSqlCode.Replace("DELIMITER //", "");
                migrationSqlCode = migrationSqlCode.Replace("DELIMITER ;", ";");
                migrationSqlCode = migrationSqlCode.Replace("END //", "END");
                await dbcontext.Database.ExecuteSqlRawAsync(migrationSqlCode);
                _logger.LogInformation("Saving Databases Changes.");
                // A failure anywhere in this block returns before the code migration and before
                // the version is recorded. The database therefore stays at the old version.
                await dbcontext.SaveChangesAsync();
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error while migrating BrameRix database schema from version {FromVersion} to version {ToVersion}, error message: {ErrorMessage}", currentSchemaVersion,
                    nextSchemaVersion, e.Message);
                _logger.LogError(e.Message);
                // The inner exception often carries the server's own error text, so it is logged
                // separately when present.
                if (e.InnerException?.Message != null)
                {
                    _logger.LogCritical("InnerException: {InnerExceptionMessage}", e.InnerException?.Message);
                }
                return new ServiceResponse<bool>(false,ResponseStatus.BackendError,
                    $"Error while migrating BrameRix database schema from version {currentSchemaVersion} to version {nextSchemaVersion}, error message: {e.Message}");
            }

            try
            {
                _logger.LogInformation("Running code migration from version {FromVersion} to {ToVersion}", currentSchemaVersion, nextSchemaVersion);
                // The code migration runs only after the SQL script has succeeded, so it can rely
                // on the schema changes from that script.
                var codeMigrationResult = await codeFunction(dbcontext, serviceProvider, _logger);
                // The new version is not recorded, so the next start repeats this whole hop, SQL
                // script included.
                if (!codeMigrationResult)
                {
                    _logger.LogError(
                        "Error while running code migration from version {FromVersion} to version {ToVersion}, the data migration is re-attempted on the next start, please restart the application to re-attempt the data migration, or contact support@bramerix.example for assistance.",
                        currentSchemaVersion, nextSchemaVersion);
                    return new ServiceResponse<bool>(false, ResponseStatus.BackendError,
                        $"Error while running code migration from version {currentSchemaVersion} to version {nextSchemaVersion}, please restart the application to re-attempt the data migration, or contact support@bramerix.example for assistance.");
                }
                _logger.LogInformation("Saving Databases Changes.");
                // Saves the entity changes made by the code migration before the version row is
                // written. If the save throws, the catch below returns and no version is recorded.
                await dbcontext.SaveChangesAsync();
                // The version is recorded only after both the SQL script and the code step have
                // succeeded.
                var recordResult = await RecordSchemaVersionAsync(dbcontext, nextSchemaVersion, _logger);
                if (!recordResult.Success)
                {
                    _logger.LogError("Error while recording the database schema version {Version}, error summary: {ErrorSummary}", nextSchemaVersion, recordResult.ErrorSummary);
                    return recordResult;
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error while running code migration from version {FromVersion} to version {ToVersion}, error message: {ErrorMessage}", currentSchemaVersion,
                    nextSchemaVersion, e.Message);
                _logger.LogError(e.Message);
                if (e.InnerException?.Message != null)
                {
                    _logger.LogCritical("InnerException: {InnerExceptionMessage}", e.InnerException?.Message);
                }
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError,
                    $"Error while running code migration from version {currentSchemaVersion} to version {nextSchemaVersion}, error message: {e.Message}");
            }

            // Guards against repeating the same hop forever. If no higher version can be read
            // back, the loop would otherwise pick the same pair again.
            var versionAfterHop = await GetCurrentDatabaseSchemaVersionAsync(dbcontext);
            if (versionAfterHop == null || versionAfterHop <= currentSchemaVersion)
            {
                _logger.LogError(
                    "The database schema version is still {VersionAfterHop} after migrating from version {FromVersion} to version {ToVersion}, the migration script didn't record the new schema version, please restart the application, if the problem persists, contact support@bramerix.example for assistance.",
                    versionAfterHop, currentSchemaVersion, nextSchemaVersion);
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError,
                    $"The database schema version is still {versionAfterHop} after migrating from version {currentSchemaVersion} to version {nextSchemaVersion}, the migration script didn't record the new schema version, please restart the application, if the problem persists, contact support@bramerix.example for assistance.");
            }

        } while (true);
    }

    /// <summary>
    /// Returns the current database schema version
    /// </summary>
    public static async Task<Version?> GetCurrentDatabaseSchemaVersionAsync(BrameRixContext dbcontext)
    {
        // Read the raw version column rather than using Version.Parse inside the query,
        // so a value that isn't a valid version can be reported by name instead of throwing
        // an opaque translation error - see the validation below for why that matters here.
        var rawVersions = await dbcontext.DatabaseVersionHistories
            .Select(h => h.Version)
            .ToListAsync();

        // Deliberately NOT fault-tolerant: this table stores the database schema version and is
        // the one and only place that records it, so a value that cannot be read back as a
        // version is a damaged schema-version record.
        // So fail deliberately, present the explanation in plain language, and let a
        // person restore the table from a backup before anything touches the schema.
        var invalidVersions = rawVersions.Where(v => !Version.TryParse(v, out _)).ToList();
        if (invalidVersions.Count > 0)
        {
            throw new StartupConfigurationException(
                $"The {DatabaseVersionHistoryTableName} table contains {invalidVersions.Count} value(s) that are not valid version " +
                $"numbers: {string.Join(", ", invalidVersions.Select(v => $"'{v}'"))}. " +
                "BrameRix reads this table to decide which schema migrations to apply, so it cannot start or upgrade while the " +
                "table cannot be interpreted - guessing would risk running a migration twice or skipping one. " +
                "Restore the table from a backup taken before these values were written.");
        }

        // The highest version wins, whatever order the rows were inserted in. For example, rows
        // "2.9.0", "3.1.0" and "3.0.0" give 3.1.0. An empty table gives null.
        return rawVersions.Select(v => new Version(v)).OrderByDescending(v => v).FirstOrDefault();
    }

    /// <summary>
    /// Inserts the database_version_history row for the given version unless it is already recorded.
    ///
    /// A successful migration must always leave a row behind - that is how GetCurrentDatabaseSchemaVersionAsync
    /// knows what version the database is actually at.
    /// </summary>
    private static async Task<ServiceResponse<bool>> RecordSchemaVersionAsync(BrameRixContext dbcontext, Version schemaVersion, ILogger _logger)
    {
        // The row may already exist, for instance when a script inserts its own version row.
        // Skipping in that case keeps the table free of duplicate rows for one version.
        var existingVersionRow = await GetVersionHistoryRowAsync(dbcontext, schemaVersion);
        if (existingVersionRow != null)
        {
            _logger.LogDebug("The database schema version {Version} is already recorded in {TableName}.", schemaVersion, DatabaseVersionHistoryTableName);
            return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
        }

        _logger.LogInformation("Recording that the database is now fully migrated to schema version {Version}.", schemaVersion);
        // The interpolated values are passed to the server as parameters rather than spliced into
        // the SQL text. The version is written in Version.ToString form, and the timestamp is UTC.
        await dbcontext.Database.ExecuteSqlAsync($"INSERT INTO `database_version_history` (`Version`, `UpdatedAt`) VALUES ({schemaVersion.ToString()}, {DateTime.UtcNow})");
        return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
    }

    /// <summary>
    /// Returns the database_version_history row for the given version, or null when there is none.
    /// </summary>
    private static async Task<DatabaseVersionHistory?> GetVersionHistoryRowAsync(BrameRixContext dbcontext, Version schemaVersion)
    {
        // The lookup matches on exact text, so the stored value must use the same form. For
        // example, Version("3.1.0") becomes "3.1.0", while a stored "3.1" would not match.
        var schemaVersionText = schemaVersion.ToString();
        var existing = await dbcontext.DatabaseVersionHistories
            .FirstOrDefaultAsync(h => h.Version == schemaVersionText);
        return existing;
    }
}
