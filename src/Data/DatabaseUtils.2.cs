/*
 * Upgrades the database schema one version step at a time along a fixed, ordered list of versions.
 * UpgradeDatabaseSchemaToTargetVersionAsync loops: it reads the newest version recorded in
 * DatabaseVersionHistories and picks the next entry in databaseSchemaVersionList. It checks that
 * both versions are listed, then looks up that step's SQL script and code delegate in
 * versionToVersionMigrationCode. It runs the SQL, then the delegate, saving after each. The loop
 * ends once the recorded version reaches or passes the target, or returns a failure at the first
 * missing piece or error.
 */
using BrameRix.Data.DatabaseMigrationFunctions;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using Microsoft.EntityFrameworkCore;
using System.Data;
using System.Linq.Expressions;

namespace BrameRix.Data;

public static class DatabaseUtils
{
    /// <summary>
    /// Maps each adjacent (from, to) version pair to the SQL script and the code delegate that
    /// together perform that single step. Keys compare by Version equality, so a pair built from
    /// "2.3" would not match the 2.3.0 key.
    /// </summary>
    static Dictionary<(Version fromVersion, Version tpVersion), (string SqlCode, DatabaseMigrationFunctions.MigrationFunction CodeFunction)> versionToVersionMigrationCode = new()
    {
        { (new Version("2.3.0"), new Version("2.4.0")), (SqlMigrationScripts.v2_3_0_to_2_4_0, async (BrameRixContext dbContext, IServiceProvider serviceProvider, ILogger logger) => {

            // Steps up to 2.8.0 need no extra code work, so returning true lets the caller save
            // and move on to the next step.
            return true;
        })},
        { (new Version("2.4.0"), new Version("2.5.0")), (SqlMigrationScripts.v2_4_0_to_2_5_0, async (BrameRixContext dbContext, IServiceProvider serviceProvider, ILogger logger) => {

            return true;
        })},
        { (new Version("2.5.0"), new Version("2.6.0")), (SqlMigrationScripts.v2_5_0_to_2_6_0, async (BrameRixContext dbContext, IServiceProvider serviceProvider, ILogger logger) => {

            return true;
        })},
        { (new Version("2.6.0"), new Version("2.7.0")), (SqlMigrationScripts.v2_6_0_to_2_7_0, async (BrameRixContext dbContext, IServiceProvider serviceProvider, ILogger logger) => {

            return true;
        })},
        { (new Version("2.7.0"), new Version("2.8.0")), (SqlMigrationScripts.v2_7_0_to_2_8_0, async (BrameRixContext dbContext, IServiceProvider serviceProvider, ILogger logger) => {

            return true;
        })},
        { (new Version("2.8.0"), new Version("2.9.0")), (SqlMigrationScripts.v2_8_0_to_2_9_0, async (BrameRixContext context, IServiceProvider serviceProvider, ILogger logger) => {
            #pragma warning disable S1854
            // This step hands off to a separate function, and its boolean result decides whether
            // the caller treats the step as successful.
            var result = await DatabaseMigrationFunctions.DatabaseMigrationFunctions.From__V2_8_0__To__V2_9_0(context, serviceProvider, logger);
            #pragma warning restore S1854
            return result;
        })},
        { (new Version("2.9.0"), new Version("3.0.0")), (SqlMigrationScripts.v2_9_0_to_3_0_0, async (BrameRixContext context, IServiceProvider serviceProvider, ILogger logger) => {
            #pragma warning disable S1854
            // Same pattern as the step above: the awaited result is passed straight back to the
            // upgrade loop.
            var result = await DatabaseMigrationFunctions.DatabaseMigrationFunctions.From__V2_9_0__To__V3_0_0(context, serviceProvider, logger);
            return result;
            #pragma warning restore S1854
        })},

    };

    /// <summary>
    /// Kept in ascending order because the upgrader finds the next step by index. A new version
    /// must be appended at the end, and its pair with the previous entry must also be added to
    /// versionToVersionMigrationCode.
    /// </summary>
    static List<Version> databaseSchemaVersionList = [  new Version("2.3.0"), 
                                                        new Version("2.4.0"),
                                                        new Version("2.5.0"),
                                                        new Version("2.6.0"),
                                                        new Version("2.7.0"),
                                                        new Version("2.8.0"),
                                                        new Version("2.9.0"),
                                                        new Version("3.0.0"),
                                                    ];

    /// <summary>
    /// Checks only that both versions appear in the list, not their order or whether they are
    /// adjacent.
    /// </summary>
    public static ServiceResponse<bool> IsDatabaseSchemaAutoMigrationSupported(BrameRixContext dbcontext, Version currentDatabaseSchemaVersion, Version targetDatabaseSchemaVersion, ILogger _logger)
    {
        // Contains uses Version equality, so a recorded "2.3" fails here even though 2.3.0 is
        // listed.
        if (!databaseSchemaVersionList.Contains(currentDatabaseSchemaVersion))
        {
            _logger.LogError("The current database scheme version {CurrentVersion} is not supported by auto migration, please migrate your database schema manually by following the upgrade docs at: https://www.product-docs.example/docs/upgrade/index.html .", currentDatabaseSchemaVersion);

            return new(false, ResponseStatus.BackendError, $"The current database scheme version {currentDatabaseSchemaVersion} is not supported by auto migration.");
        }
        if (!databaseSchemaVersionList.Contains(targetDatabaseSchemaVersion))
        {
            _logger.LogError("The target scheme version {TargetDatabaseSchemaVersion} is not supported by auto migration, please migrate your database schema manually by following the upgrade docs at: https://www.product-docs.example/docs/upgrade/index.html .", targetDatabaseSchemaVersion);

            return new(false, ResponseStatus.BackendError, $"The target scheme version {targetDatabaseSchemaVersion} is not supported by auto migration.");
        }
        return new(true, ResponseStatus.Ok, true);
    }

    /// <summary>
    /// Returns success without running anything when the recorded version already equals or exceeds
    /// the target, e.g. current 3.0.0 with target 2.9.0.
    /// </summary>
    public static async Task<ServiceResponse<bool>> UpgradeDatabaseSchemaToTargetVersionAsync(BrameRixContext dbcontext, Version targetSchemaVersion, IServiceProvider serviceProvider, ILogger _logger)
    {
        _logger.LogDebug("Running UpgradeDatabaseSchemaToTargetVersion with target schema version: {Version}", targetSchemaVersion);
        bool upgradeCompleted = false;

        do
        {
            // Re-read on every pass, so a step only advances the loop if its SQL or code writes
            // the new version into DatabaseVersionHistories. Otherwise the same step would be
            // chosen again.
            var currentSchemaVersion = await GetCurrentDatabaseSchemaVersionAsync(dbcontext);
            if (currentSchemaVersion == null)
            {
                return new(false, ResponseStatus.BackendError, "Couldn't get the current database schema version, please make sure that your database was properly initialized.");
            }
            if (currentSchemaVersion >= targetSchemaVersion)
            {
                upgradeCompleted = true;
                break;
            }
            upgradeCompleted = false;

            // IndexOf gives -1 for an unlisted version, so the index becomes 0 and the next
            // version is 2.3.0; the support check below then rejects the current one. For 3.0.0,
            // index 8 is past the end, so the result is null.
            var nextSchemaVersion = databaseSchemaVersionList.ElementAtOrDefault(databaseSchemaVersionList.IndexOf(currentSchemaVersion) + 1);
            if (nextSchemaVersion == null)
            {
                return new(false, ResponseStatus.BackendError, $"Couldn't find the database schema version that comes after {currentSchemaVersion}.");
            }

            var upgradeSupportResult = IsDatabaseSchemaAutoMigrationSupported(dbcontext, currentSchemaVersion, nextSchemaVersion, _logger);
            if (!upgradeSupportResult.Success)
            {
                return new(false, upgradeSupportResult.StatusCode, upgradeSupportResult.Description);
            }

            (string sqlCode, var codeFunction) = versionToVersionMigrationCode.Where(x => x.Key.fromVersion == currentSchemaVersion && x.Key.tpVersion == nextSchemaVersion).Select(x => x.Value).FirstOrDefault();
            // A pair with no dictionary entry yields the default tuple, with both fields null, so
            // this check catches it before the delegate check.
            if (string.IsNullOrWhiteSpace(sqlCode))
            {
                return new(false, ResponseStatus.BackendError, $"Couldn't find the database schema sql update script from version {currentSchemaVersion} to version {nextSchemaVersion}.");
            }
            if (codeFunction == null)
            {
                return new(false, ResponseStatus.BackendError, $"Couldn't find the database schema code update function from version {currentSchemaVersion} to version {nextSchemaVersion}.");
            }

            _logger.LogInformation("Running Database SQL migration code from version {FromVersion} to version {ToVersion} .", currentSchemaVersion, nextSchemaVersion);

            //execute sql
            try
            {
                // DELIMITER is a directive of the MySQL command-line client, not server SQL. The
                // directive and the // terminators are therefore stripped before the whole script
                // is sent as one raw command.
                sqlCode = sqlCode.Replace("DELIMITER //", "");
                sqlCode = sqlCode.Replace("DELIMITER ;", ";");
                sqlCode = sqlCode.Replace("END //", "END");
                await dbcontext.Database.ExecuteSqlRawAsync(sqlCode);
                _logger.LogInformation("Saving Databases Changes.");
                // The raw SQL has already run at this point; this save flushes any entity changes
                // the context was tracking.
                await dbcontext.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                // A failed step stops the upgrade here. A later call starts again from whatever
                // version is recorded at that point.
                _logger.LogError(ex, "Error while migrating BrameRix database schema from version {FromVersion} to version {ToVersion}, error message: {ErrorMessage}", currentSchemaVersion, nextSchemaVersion, ex.Message);
                _logger.LogError(ex.Message);
                if (ex.InnerException?.Message != null)
                {
                    _logger.LogCritical("InnerException: {InnerExceptionMessage}", ex.InnerException?.Message);
                }
                return new(false, ResponseStatus.BackendError, $"Error while migrating BrameRix database schema from version {currentSchemaVersion} to version {nextSchemaVersion}, error message: {ex.Message}");
            }

            //execute code
            try
            {
                _logger.LogInformation("Running code migration from version {FromVersion} to {ToVersion}", currentSchemaVersion, nextSchemaVersion);
                // The delegate runs after the SQL so it can rely on the new schema. A false result
                // is reported as a failure, just like an exception.
                var result = await codeFunction(dbcontext, serviceProvider, _logger);
                if (!result)
                {
                    _logger.LogError("Error while running code migration from version {FromVersion} to version {ToVersion}", currentSchemaVersion, nextSchemaVersion);
                    return new(false, ResponseStatus.BackendError, $"Error while running code migration from version {currentSchemaVersion} to version {nextSchemaVersion}.");
                }
                _logger.LogInformation("Saving Databases Changes.");
                // Persists entity changes the delegate made through the shared context before the
                // loop re-reads the version.
                await dbcontext.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while running code migration from version {FromVersion} to version {ToVersion}, error message: {ErrorMessage}", currentSchemaVersion, nextSchemaVersion, ex.Message);
                _logger.LogError(ex.Message);
                if (ex.InnerException?.Message != null)
                {
                    _logger.LogCritical("InnerException: {InnerExceptionMessage}", ex.InnerException?.Message);
                }
                return new(false, ResponseStatus.BackendError, $"Error while running code migration from version {currentSchemaVersion} to version {nextSchemaVersion}, error message: {ex.Message}");
            }


        } while (!upgradeCompleted);

        // Reached only through the break above, once the recorded version is at or past the
        // target.
        return new(true, ResponseStatus.Ok, true);
    }
    

    /// <summary>
    /// Returns null when the history table has no rows, which the upgrader reports as an
    /// uninitialised database.
    /// </summary>
    public static async Task<Version?> GetCurrentDatabaseSchemaVersionAsync(BrameRixContext dbcontext)
    {
        var stringDatabaseSchemaVersions = await dbcontext.DatabaseVersionHistories.Select(h => h.Version).ToListAsync();
        // Sorting by parsed Version rather than by string puts 2.10.0 above 2.9.0. Any stored
        // value that Version cannot parse throws here.
        var currentDatabaseSchemaStringVersion = stringDatabaseSchemaVersions.OrderByDescending(v => new Version(v)).FirstOrDefault();

        if(currentDatabaseSchemaStringVersion == null)
            return null;

        return new Version(currentDatabaseSchemaStringVersion);
    }
}
