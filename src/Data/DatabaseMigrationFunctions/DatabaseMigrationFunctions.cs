/*
 * Moves the database forward one release at a time: each public From__X__To__Y method is one
 * upgrade step that logs its progress and returns true when it finishes, or false after logging an
 * exception it caught. Most steps run an embedded SQL script first and then repair data in C#.
 * That repair work mixes raw commands on the context's own connection with tracked Entity
 * Framework entities saved through SaveChangesAsync. The 2.8.0 step builds deployment templates
 * through GetOrCreateMigratedDeploymentTemplateAsync, MigratedDeploymentTemplateName and
 * InsertMigratedDeploymentTemplateAsync. The later steps remap template values, collapse duplicate
 * templates, separate rule overrides, align column collations and backfill creation and change
 * times.
 */
using BrameRix.Helpers;
using BrameRix.Models;
using BrameRix.Services;
using BrameRix.Services.IDSRuleService;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace BrameRix.Data.DatabaseMigrationFunctions
{
    /// <summary>
    /// Provides migration functions to upgrade the database schema and data between IDS Tower versions.
    /// </summary>
    /// <remarks>Each migration function is responsible for applying the necessary changes to transition the
    /// database from one specific version to the next.
    /// All methods are static and intended for use during database upgrades.</remarks>
    public static partial class DatabaseMigrationFunctions
    {
        private const string ThreatFoxFeedCodeName = "abuse_ch_ThreatFox";
        /// <summary>
        /// Longest template name, counted in Unicode scalar values by CharacterCount, that
        /// MigratedDeploymentTemplateName returns unshortened; AlignOverrideColumnCollationsAsync
        /// also uses it as the varchar length of every override column it redefines.
        /// </summary>
        private const int MigratedDeploymentTemplateNameMaxLength = 255;
        /// <summary>
        /// Rules per batch that the public entry point for the 3.2.0 step hands to its internal
        /// overload; the overload takes the size as a parameter, so a different value can be passed
        /// there.
        /// </summary>
        private const int RuleValueOverridesBatchSize = 5000;
        private const int RuleValueOverridesMaxLoggedSids = 200;
        private const string ActionResetToDefaultHistoryPrefix = "Reseted To Default: ";
        private const int RuleValueOverridesEvidenceSidsPerQuery = 1000;
        private const string RuleValueOverridesChangedBy = "System: Upgrade to v3.2.0";
        private const int RuleValueOverridesHistoryRowsPerInsert = 1000;

        /// <summary>
        /// Performs the database migration from version 2.7.0 to 2.8.0.
        /// </summary>
        /// <remarks>This method executes a pre-built SQL migration script contained within the application's
        /// assembly to upgrade the database schema and data as needed for version 2.8.0.</remarks>
        /// <param name="dbContext">The database context used to access and modify the database schema and data. Cannot be null.</param>
        /// <param name="serviceProvider">The service provider used to resolve required services for the migration process. Cannot be null.</param>
        /// <param name="logger">The logger used to record migration progress and error information. Cannot be null.</param>
        /// <returns>A task that returns <see langword="true"/> if the migration completes successfully; otherwise, <see
        /// langword="false"/>.</returns>
        public static async Task<bool> From__V2_7_0__To__V2_8_0(BrameRixContext dbContext, IServiceProvider serviceProvider, ILogger logger)
        {
            var execAssembly = System.Reflection.Assembly.GetExecutingAssembly();

            logger.LogInformation("Starting migration from v2.7.0 to v2.8.0..");

            try
            {
                // Runs the embedded SQL script named by its manifest resource name (namespace plus
                // file name), so moving or renaming the .sql file means changing this string; any
                // exception is logged as critical and turned into false rather than thrown.
                dbContext.ExecutePrebuiltScriptFromResource(logger, execAssembly, "BrameRix.Data.DatabaseMigrationFunctions.Migration_From_V2_7_0_To_2_8_0.sql");
            }
            catch (Exception ex)
            {
                logger.LogCritical(ex, "Migration failed. You can check this project's github for manual pre-built migration scripts since 2.7.0");

                return false;
            }

            return true;
        }

        /// <summary>
        /// Performs schema and data migration from version 2.8.0 to 2.9.0.
        /// </summary>
        /// <remarks>This method converts legacy deployment rule relationships to the new schema used in
        /// version 2.9.0. It should be called as part of a controlled upgrade process.</remarks>
        /// <param name="dbContext">The database context used to access and modify database tables during the migration process. Must not be null.</param>
        /// <param name="serviceProvider">The service provider used to resolve required services for the migration. Must not be null.</param>
        /// <param name="logger">The logger used to record migration progress and errors. Must not be null.</param>
        /// <returns>A task that returns <see langword="true"/> if the migration completes successfully; otherwise, <see
        /// langword="false"/>.</returns>
        public static async Task<bool> From__V2_8_0__To__V2_9_0(BrameRixContext dbContext, IServiceProvider serviceProvider, ILogger logger)
        {
            logger.LogInformation("Starting migration from v2.8.0 to v2.9.0: converting legacy deployment rule relationships to the new schema.");

            var execAssembly = System.Reflection.Assembly.GetExecutingAssembly();
            try
            {
                // The script must finish before the C# part below, which reads TemplateId,
                // DeployedToNewClusters, DeployedToNewResources and ClusterId on
                // IdsRuleToHostRelations and writes AutoDeployMode, ScriptDeploymentSource and
                // MigratedFromV2; a script failure returns false before any of that runs.
                dbContext.ExecutePrebuiltScriptFromResource(
                    logger,
                    execAssembly,
                    "BrameRix.Data.DatabaseMigrationFunctions.Migration_From_V2_8_0_To_2_9_0.sql");
            }
            catch (Exception ex)
            {
                logger.LogCritical(ex, "Migration v2.8.0 → v2.9.0: Failed to run migration scripts. The database is in a partially migrated state. Please restore from backup.");
                return false;
            }

            try
            {
                logger.LogInformation("Migration v2.8.0 → v2.9.0: Starting manual template creation step for migrated rule deployment relationships.");

                // Shared with GetOrCreateMigratedDeploymentTemplateAsync, which stores every
                // template id it finds or creates under the template's generated name, so a later
                // legacy row needing the same name reuses the id without a query; its Count is
                // what the final log reports as the template count.
                var templateIdCache = new Dictionary<string, long>();

                // All legacy rows are buffered in memory first, so the data reader is disposed
                // before the UPDATE commands below reuse the same connection, which cannot run
                // another command while one of its readers is open.
                var rowsToConvert = new List<(long Id, string State, bool DeployedToNewClusters, bool DeployedToNewResources, long ClusterId)>();
                // The raw reads use the context's own connection; if it was closed it is opened
                // here, and EF Core leaves a connection it did not open itself open for the
                // commands that follow.
                var connection = dbContext.Database.GetDbConnection();
                if (connection.State != System.Data.ConnectionState.Open)
                {
                    await connection.OpenAsync();
                }
                using (var command = connection.CreateCommand())
                {
                    // Only relations without a template are read, so rows that already carry a
                    // TemplateId keep it and are neither read nor rewritten.
                    command.CommandText = @"SELECT `Id`, `State`, `DeployedToNewClusters`, `DeployedToNewResources`, `ClusterId`
                                       FROM `IdsRuleToHostRelations`
                                       WHERE TemplateId IS NULL";
                    using var reader = await command.ExecuteReaderAsync();
                    while (await reader.ReadAsync())
                    {
                        // Ordinals follow the SELECT list; GetString and GetInt64 throw on a NULL
                        // State or ClusterId, and the outer catch turns that into false.
                        rowsToConvert.Add((
                            reader.GetInt64(0),
                            reader.GetString(1),
                            reader.GetBoolean(2),
                            reader.GetBoolean(3),
                            reader.GetInt64(4)));
                    }
                }

                // With no legacy rows the step returns true here, before the NOT NULL change and
                // the unique key at the end, so those schema changes run only when at least one
                // row was converted.
                if (rowsToConvert.Count == 0)
                {
                    logger.LogInformation("Migration v2.8.0 → v2.9.0: No legacy rule deployments found. Skipping template creation.");
                    return true;
                }

                logger.LogInformation("Migration v2.8.0 → v2.9.0: {Count} legacy rule deployment row(s) require templates.", rowsToConvert.Count);

                var rowsWithTemplatePolicies = new List<(long Id, long TemplateId, RuleDeploymentsState State, long ClusterId, NewClusterDeploymentPolicy ClusterPolicy, NewResourceDeploymentPolicy ResourcePolicy)>();

                // Each legacy row picks its scope from its State text alone: exactly "Selected
                // clusters" (case and space included) gives an include-scoped SelectedClusters
                // template and any other text an exclude-scoped AllButSelectedClusters one, while the
                // two boolean flags become Deployed or NotDeployed policies.
                foreach (var row in rowsToConvert)
                {
                    var clusterId = row.ClusterId;
                    var relationshipTypeForTemplate = row.State == "Selected clusters"
                        ? DeploymentRelationshipType.Include
                        : DeploymentRelationshipType.Exclude;
                    var whereToDeployForTemplate = row.State == "Selected clusters" ? WhereToDeploy.SelectedClusters : WhereToDeploy.AllButSelectedClusters;

                    var detectedClusterPolicy = row.DeployedToNewClusters ? NewClusterDeploymentPolicy.Deployed : NewClusterDeploymentPolicy.NotDeployed;
                    var detectedResourcePolicy = row.DeployedToNewResources ? NewResourceDeploymentPolicy.Deployed : NewResourceDeploymentPolicy.NotDeployed;

                    // The key joins cluster, relationship type, scope and both policies; State
                    // "Selected clusters", ClusterId 7 and both flags true give
                    // "cluster|7|Include|SelectedClusters|Deployed|Deployed".
                    var clusterCacheKey = $"cluster|{clusterId}|{relationshipTypeForTemplate}|{whereToDeployForTemplate}|{detectedClusterPolicy}|{detectedResourcePolicy}";
                    if (!templateIdCache.TryGetValue(clusterCacheKey, out var templateId))
                    {
                        // A one-element cluster list and an empty name map, so cluster 7 in the
                        // include scope is named "Include clusters [ID:7] - Auto-migrated";
                        // because the name ignores the policy flags, all rows with the same
                        // cluster and scope end up on that one template.
                        var clusterIds = new List<long> { clusterId };
                        templateId = await GetOrCreateMigratedDeploymentTemplateAsync(
                            dbContext, templateIdCache: templateIdCache,
                            whereToDeploy: whereToDeployForTemplate,
                            clusterIds: clusterIds, clusterNameById: new Dictionary<long, string>(), logger: logger);
                    }

                    // Enum.TryParse matches member names case-sensitively here and also accepts
                    // numeric text, so "2" parses to value 2 even if no member has it; text
                    // matching neither, such as "Selected clusters" with its space, falls back to
                    // NotDeployed, which is then written back as the State.
                    var parsedState = Enum.TryParse<RuleDeploymentsState>(row.State, out var parsedRuleDeploymentsState)
                        ? parsedRuleDeploymentsState
                        : RuleDeploymentsState.NotDeployed;

                    rowsWithTemplatePolicies.Add((
                        row.Id, templateId, parsedState, clusterId, detectedClusterPolicy, detectedResourcePolicy));
                }

                // Sets every TemplateId still NULL to 0 before the per-row updates, so no NULL
                // remains for the NOT NULL change below; the loop then replaces 0 with the real
                // template id on each converted row.
                await dbContext.Database.ExecuteSqlInterpolatedAsync($"""
                    UPDATE `IdsRuleToHostRelations`
                    SET `TemplateId` = 0
                    WHERE `TemplateId` IS NULL
                    """);

                // One UPDATE per converted row, so n rows cost n round trips: State is rewritten
                // as the parsed member name, AutoDeployMode receives the new-cluster policy's
                // integer and ScriptDeploymentSource the new-resource policy's integer.
                foreach (var row in rowsWithTemplatePolicies)
                {
                    var autoDeployModeDbValue = (int)row.ClusterPolicy;
                    var scriptDeploymentSource = (int)row.ResourcePolicy;

                    // ExecuteSqlInterpolatedAsync sends each interpolated hole as a DbParameter,
                    // so the state name, the integers and the ids are bound values, not SQL text.
                    await dbContext.Database.ExecuteSqlInterpolatedAsync($"""
                        UPDATE `IdsRuleToHostRelations`
                        SET `TemplateId` = {row.TemplateId},
                            `State` = {Enum.GetName(typeof(RuleDeploymentsState), row.State)!},
                            `AutoDeployMode` = {autoDeployModeDbValue},
                            `ScriptDeploymentSource` = {scriptDeploymentSource}
                        WHERE `Id` = {row.Id}
                        """);
                }

                // Clears MigratedFromV2 on every rule in IdsRules, not only on rules whose
                // relations were converted in this run.
                await dbContext.Database.ExecuteSqlInterpolatedAsync($"""
                    UPDATE `IdsRules`
                    SET `MigratedFromV2` = FALSE
                    """);

                // Runs only after every relation has a TemplateId; the unique key added next
                // fails, and the step returns false, if two relations already share a RuleId and
                // TemplateId, for instance two legacy rows of one rule whose cluster and scope led
                // to the same template name.
                await dbContext.Database.ExecuteSqlRawAsync("""
                    ALTER TABLE `IdsRuleToHostRelations`
                    MODIFY COLUMN `TemplateId` bigint NOT NULL
                    """);

                await dbContext.Database.ExecuteSqlRawAsync("""
                    ALTER TABLE `IdsRuleToHostRelations`
                    ADD UNIQUE KEY `UQ_IdsRuleToHostRelations_Rule_Template` (`RuleId`, `TemplateId`)
                    """);

                logger.LogInformation(
                    "Migration v2.8.0 → v2.9.0: Successfully migrated {Count} legacy rule deployment row(s) to {TemplateCount} template(s).",
                    rowsToConvert.Count, templateIdCache.Count);

                return true;
            }
            catch (Exception ex)
            {
                // Statements already run stay applied: apart from the transaction around each
                // template insert, nothing in this step is wrapped in a transaction, and MySQL
                // commits ALTER TABLE implicitly in any case.
                logger.LogCritical(ex, "Migration v2.8.0 → v2.9.0: Failed to create deployment templates for tracked rule.");
                return false;
            }
        }
        /// <summary>
        /// Performs data migration from version 2.9.0 to version 3.0.0, updating host interface configurations and
        /// deployment template models as required.
        /// </summary>
        /// <remarks>The following actions are performed during this migration:
        /// 
        /// Deserializes host interface configuration for integrity during migration.
        /// 
        /// Converts feed-to-cluster relationships and the deployment templates' scope and policies.
        /// 
        /// Consolidates duplicate deployment templates.</remarks>
        /// <param name="dbContext">The database context used to access and modify the application's persistent data during migration. Must not be
        /// null.</param>
        /// <param name="serviceProvider">The service provider used to resolve required services during the migration process. Must not be null.</param>
        /// <param name="logger">The logger instance used to record migration progress and diagnostic information. Must not be null.</param>
        /// <returns>A task that returns <see langword="true"/> if the migration completes successfully; otherwise, <see
        /// langword="false"/>.</returns>
        public static async Task<bool> From__V2_9_0__To__V3_0_0(BrameRixContext dbContext, IServiceProvider serviceProvider, ILogger logger)
        {
            logger.LogInformation("Starting migration from v2.9.0 to v3.0.0: Migrating host interface configuration and deployment template server scope.");

            var execAssembly = System.Reflection.Assembly.GetExecutingAssembly();
            try
            {
                // A script failure returns false before any host, feed or template data is touched
                // in C#.
                dbContext.ExecutePrebuiltScriptFromResource(
                    logger,
                    execAssembly,
                    "BrameRix.Data.DatabaseMigrationFunctions.Migration_From_V2_9_0_To_3_0_0.sql");
            }
            catch (Exception ex)
            {
                logger.LogCritical(ex, "Migration v2.9.0 → v3.0.0: Failed to run schema performance indexes creation script.");
                return false;
            }

            try
            {
                // Ids are read first and each host is then loaded by id, so every host stays
                // tracked by the context; the one SaveChangesAsync after the loop writes whatever
                // the InterfacesToMonitor assignments changed. InterfacesToMonitor is a shadow
                // column holding the list as JSON, so the list is written back as JSON.
                var hostId = dbContext.Hosts.Select(h => h.Id).ToList();
                foreach (var id in hostId)
                {
                    var host = dbContext.Hosts.FirstOrDefault(h => h.Id == id);
                    // The ! holds because the id was read from the same table just before; empty,
                    // whitespace or unparsable JSON gives an empty list instead of an exception,
                    // with a warning logged in the unparsable case.
                    var interfacesToMonitor = dbContext.Entry(host!).Property<string?>("InterfacesToMonitor");
                    interfacesToMonitor.CurrentValue = JsonSerializer.Serialize(DeserializeInterfacesToMonitor(interfacesToMonitor.CurrentValue, logger, host.FQDN));
                }

                await dbContext.SaveChangesAsync();
                logger.LogInformation("Migration v2.9.0 → v3.0.0: Host interface configuration migration completed successfully.");
                logger.LogInformation("");
                logger.LogInformation("");

                logger.LogInformation("Migration v2.9.0 → v3.0.0: Executing feed-to-cluster mapping update within deployment templates.");

                // Feeds follow the same pattern: read the ids, load each feed, rebuild the
                // Clusters shadow column from its JSON, then save once after the loop.
                var feeds = dbContext.Feeds.Select(f => f.Id).ToList();
                foreach (var id in feeds)
                {
                    var feed = dbContext.Feeds.FirstOrDefault(f => f.Id == id);
                    var clusters = dbContext.Entry(feed!).Property<string?>("Clusters");
                    clusters.CurrentValue = JsonSerializer.Serialize(DeserializeFeedClusters(clusters.CurrentValue, logger, feed.Name));
                }

                await dbContext.SaveChangesAsync();

                // The raw template reads need the underlying connection open; opening it here
                // keeps it open for the later raw commands and readers in this step.
                var connection = dbContext.Database.GetDbConnection();
                if (connection.State != System.Data.ConnectionState.Open)
                {
                    await connection.OpenAsync();
                }

                // The old values are read as raw numbers because the remapping works on stored
                // integers, not on current enum members; the GetValue casts unbox exactly, so Id
                // must come back as a long and both columns as int, or an InvalidCastException
                // aborts the step.
                var templateRows = new List<(long TemplateId, int WhereToDeploy, int NewClusterPolicy)>();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = """
                                SELECT `Id`, `WhereToDeploy`, `NewClusterPolicy`
                                FROM `IdsRuleDeploymentTemplates`
                                """;
                    using var reader = await command.ExecuteReaderAsync();
                    while (await reader.ReadAsync())
                    {
                        templateRows.Add((
                            (long)reader.GetValue(0),
                            (int)reader.GetValue(1),
                            (int)reader.GetValue(2)));
                    }
                }

                // WhereToDeploy 2 stays 2 and every other value becomes 0; NewClusterPolicy 1
                // becomes 3 and every other value becomes 2. A template read as (Id 5,
                // WhereToDeploy 1, NewClusterPolicy 0) is written as (5, 0, 2). Because the
                // mapping starts from whatever is stored, this step must run only once per
                // database.
                foreach (var row in templateRows)
                {
                    var migratedWhereToDeploy = row.WhereToDeploy == 2 ? 2 : 0;
                    var migratedNewClusterPolicy = row.NewClusterPolicy == 1 ? 3 : 2;

                    await dbContext.Database.ExecuteSqlInterpolatedAsync($"""
        UPDATE IdsRuleDeploymentTemplates
        SET WhereToDeploy = {migratedWhereToDeploy},
            NewClusterPolicy = {migratedNewClusterPolicy}
        WHERE Id = {row.TemplateId}
        """);

                    // Uses the value read before the update: templates whose old WhereToDeploy was
                    // 0 or 1 lose all their cluster relationships, while templates with old value
                    // 2 keep them.
                    if (row.WhereToDeploy == 0 || row.WhereToDeploy == 1)
                    {
                        await dbContext.Database.ExecuteSqlInterpolatedAsync($"""
                            DELETE FROM DeploymentTemplateClusterRelationship
                            WHERE TemplateId = {row.TemplateId}
                            """);
                    }
                }

                logger.LogInformation("Migration v2.9.0 → v3.0.0: Deployment template scope and deploy policy migration committed.");

                logger.LogInformation("Migration v2.9.0 → v3.0.0: Executing template relationship consolidation (deduplication).");

                // Reading ids in ascending order makes the lowest id of each signature the
                // canonical template; every later template with the same signature is mapped to
                // it.
                var allTemplateIds = new List<long>();
                using (var idCommand = connection.CreateCommand())
                {
                    idCommand.CommandText = "SELECT Id FROM `IdsRuleDeploymentTemplates` ORDER BY Id ASC;";
                    using var reader = await idCommand.ExecuteReaderAsync();
                    while (await reader.ReadAsync())
                    {
                        allTemplateIds.Add((long)reader.GetValue(0));
                    }
                }

                // With zero or one template there is nothing to compare, so deduplication is
                // skipped and the step still returns true.
                if (allTemplateIds.Count < 2)
                {
                    logger.LogInformation("Migration v2.9.0 → v3.0.0: Template count fewer than two. No deduplication needed.");
                }
                else
                {
                    var seenTemplateSignatures = new Dictionary<string, long>();
                    var duplicateToCanonical = new Dictionary<long, long>();
                    // The lowest cluster id is used as the cluster of templates that have no
                    // relationships, so those templates are compared with one another and with
                    // templates whose first cluster is that one; FirstAsync throws if no cluster
                    // exists, and the catch returns false.
                    var sharedDeduplicationCluster = (await dbContext.Clusters.OrderBy(c => c.Id).FirstAsync()).Id;

                    foreach (var templateId in allTemplateIds)
                    {
                        // Loads one template with its relationships per query; a template whose
                        // row vanished since the id read is logged and skipped rather than treated
                        // as a failure.
                        var template = await dbContext.IdsRuleDeploymentTemplates
                               .Include(t => t.Clusters)
                               .FirstOrDefaultAsync(t => t.Id == templateId);

                        if (template is null)
                        {
                            logger.LogCritical("Migration v2.9.0 → v3.0.0: Template with ID {Id} not found. This indicates a problem with template seeding or data migration. Skipping deduplication.", templateId);
                            continue;
                        }

                        // Only the first relationship loaded enters the signature, so two
                        // templates count as equal when that one cluster, the scope and both
                        // policies match, whatever other clusters they list.
                        long effectiveClusterId = template!.Clusters!.Count > 0
                            ? template.Clusters.First().ClusterId
                            : sharedDeduplicationCluster;

                        // The scope is a column of the table, not of the model, so it is read
                        // back as the remapping above wrote it.
                        var whereToDeploy = (WhereToDeploy)await dbContext.Database
                            .SqlQuery<int>($"SELECT `WhereToDeploy` AS `Value` FROM `IdsRuleDeploymentTemplates` WHERE `Id` = {templateId}")
                            .SingleAsync();
                        var newClusterPolicy = (NewClusterDeploymentPolicy)template.NewClusterPolicy;
                        var newResourcePolicy = (NewResourceDeploymentPolicy)template.NewResourcePolicy;

                        // Two templates whose first cluster is 3 and whose WhereToDeploy,
                        // NewClusterPolicy and NewResourcePolicy are equal produce the same text,
                        // so the one with the higher id is recorded as a duplicate of the lower;
                        // an enum value with no member name appears as its number.
                        var signature = $"cluster|{effectiveClusterId}|where.{whereToDeploy}|" +
                                          $"cluster.{newClusterPolicy}|resource.{newResourcePolicy}";

                        if (!seenTemplateSignatures.TryGetValue(signature, out var canonicalId))
                        {
                            seenTemplateSignatures[signature] = templateId;
                        }
                        else
                        {
                            duplicateToCanonical[templateId] = canonicalId;
                        }
                    }

                    // Without duplicates no relation is read or changed.
                    if (duplicateToCanonical.Count == 0)
                    {
                        logger.LogInformation("Migration v2.9.0 → v3.0.0: No duplicate templates found. No deduplication needed.");
                    }
                    else
                    {
                        logger.LogInformation("Migration v2.9.0 → v3.0.0: Found {Count} duplicate template(s). Deduplicating…", duplicateToCanonical.Count);

                        // Relations are processed one State value at a time in this fixed order; a
                        // relation whose State is not one of these five names is never read.
                        foreach (var status in new[] { "NotDeployed", "Deploying", "Deployed", "Failed", "SelectedToMigrate" })
                        {
                            // The command and reader are declared with using inside the loop body,
                            // so both are disposed at the end of each state's iteration, before
                            // the next state's command is created.
                            using var statusCommand = connection.CreateCommand();
                            // Selects the relations of this state that carry a real template
                            // (TemplateId above 0), ordered by IdsRuleId, with MigratedFromV2 read
                            // as 0 when NULL; ReadSnapshot reads these columns from the current
                            // row.
                            statusCommand.CommandText = @"
                                        SELECT `Id`, `TemplateId`, `IdsRuleId`, `ClusterId`, `State`,
                                               `RelatedJob`, `JobStartedAt`, `JobEndedAt`, `JobSucceeded`,
                                               `LastWarning`, `LastError`,
                                               `DeployedToHost`, `DeployedRulesHash`, IFNULL(`MigratedFromV2`, 0)
                                        FROM `IdsRuleToHostRelations`
                                        WHERE `State` = @state AND `TemplateId` > 0
                                        ORDER BY `IdsRuleId`;";
                            // The state goes in as a named parameter; its value always comes from
                            // the fixed array above.
                            var stateParam = statusCommand.CreateParameter();
                            stateParam.ParameterName = "@state";
                            stateParam.Value = status;
                            statusCommand.Parameters.Add(stateParam);

                            using var statusReader = await statusCommand.ExecuteReaderAsync();

                            // Rows are flushed in batches of 500: a state with 1,234 matching rows
                            // gives two full batches inside the loop and a final batch of 234
                            // after it.
                            const int batchSize = 500;
                            var batch = new List<RelationSnapshot>();
                            long rowsProcessed = 0;

                            while (await statusReader.ReadAsync())
                            {
                                rowsProcessed++;
                                // ReadSnapshot builds a RelationSnapshot from the current row,
                                // given the map from duplicate template ids to their canonical
                                // ids.
                                batch.Add(ReadSnapshot(statusReader, duplicateToCanonical));

                                if (batch.Count >= batchSize)
                                {
                                    // Lowers DeployedRulesCount before each flush. Rows of this
                                    // state with a NULL TemplateId and the "TemplateId": key in
                                    // CanonicalIdsRuleToHostRelationIdFont are grouped on all
                                    // their value columns. Each group keeps its lowest Id and
                                    // lowest canonical template id, taken from TemplateId when
                                    // above 0, else from that JSON. Groups are then counted per
                                    // canonical template and kept id, and the joined template's
                                    // DeployedRulesCount is reduced by that DeleteCount.
                                    await dbContext.Database.ExecuteSqlInterpolatedAsync($"""
                                                        UPDATE `IdsRuleDeploymentTemplates` t
                                                        JOIN (
                                                            SELECT `CanonicalTemplateId`, `KeepRelationId`, COUNT(*) AS `DeleteCount`
                                                            FROM (
                                                                SELECT `IdsRuleId`, `ClusterId`, `State`,
                                                                       `RelatedJob`, `JobStartedAt`, `JobEndedAt`, `JobSucceeded`,
                                                                       `LastWarning`, `LastError`,
                                                                       `DeployedToHost`, `DeployedRulesHash`, `MigratedFromV2`,
                                                                       MIN(`Id`)                               AS `KeepRelationId`,
                                                                       MIN(`CanonicalTemplateId`)              AS `CanonicalTemplateId`
                                                                FROM (
                                                                    SELECT `Id`, `IdsRuleId`, `ClusterId`, `State`,
                                                                           `RelatedJob`, `JobStartedAt`, `JobEndedAt`, `JobSucceeded`,
                                                                           `LastWarning`, `LastError`,
                                                                           `DeployedToHost`, `DeployedRulesHash`, IFNULL(`MigratedFromV2`, 0) AS `MigratedFromV2`,
                                                                           CASE WHEN `TemplateId` > 0 THEN `TemplateId`
                                                                                WHEN JSON_VALUE(`CanonicalIdsRuleToHostRelationIdFont`, '$.TemplateId') IS NOT NULL
                                                                                THEN JSON_VALUE(`CanonicalIdsRuleToHostRelationIdFont`, '$.TemplateId')
                                                                                ELSE NULL
                                                                           END AS `CanonicalTemplateId`
                                                                    FROM `IdsRuleToHostRelations`
                                                                    WHERE `State` = {status}
                                                                      AND TemplateId IS NULL
                                                                      AND INSTR(`CanonicalIdsRuleToHostRelationIdFont`, '"TemplateId":') > 0
                                                                ) all_group
                                                                GROUP BY `IdsRuleId`, `ClusterId`, `State`,
                                                                         `RelatedJob`, `JobStartedAt`, `JobEndedAt`, `JobSucceeded`,
                                                                         `LastWarning`, `LastError`,
                                                                         `DeployedToHost`, `DeployedRulesHash`, `MigratedFromV2`
                                                            ) all
                                                            GROUP BY `CanonicalTemplateId`, `KeepRelationId`
                                                        ) `merge` ON `merge`.`CanonicalTemplateId` = t.`Id`
                                                        SET t.`DeployedRulesCount` = t.`DeployedRulesCount` - `merge`.`DeleteCount`;
                                                        """);

                                    // The batch's relation ids are converted to strings and
                                    // passed, with the duplicate-to-canonical map and the logger,
                                    // to RepointReferencesAndDeleteBatchAsync on the same context.
                                    var ids = batch.Select(s => s.Id).Select(i => i.ToString()).ToArray();
                                    await RepointReferencesAndDeleteBatchAsync(dbContext, ids, duplicateToCanonical, logger);
                                    // Clearing after each flush keeps memory at one batch of
                                    // snapshots, however many rows a state has.
                                    batch.Clear();
                                }
                            }

                            // Flushes the remainder of fewer than 500 rows; a state whose row
                            // count is an exact multiple of 500 leaves nothing here.
                            if (batch.Count != 0)
                            {
                                // Tail variant of the count adjustment: it also groups on
                                // CanonicalIdsRuleToHostRelationIdFont, keeps no relation id, and
                                // counts IdsRuleId per canonical template before lowering that
                                // template's DeployedRulesCount.
                                await dbContext.Database.ExecuteSqlInterpolatedAsync($"""
                                            UPDATE `IdsRuleDeploymentTemplates` t
                                            JOIN (
                                                SELECT `CanonicalTemplateId`, COUNT(`IdsRuleId`) as `DeleteCount`
                                                FROM (
                                                    SELECT `IdsRuleId`, `ClusterId`, `CanonicalIdsRuleToHostRelationIdFont`, `State`,
                                                           `RelatedJob`, `JobStartedAt`, `JobEndedAt`, `JobSucceeded`,
                                                           `LastWarning`, `LastError`,
                                                           `DeployedToHost`, `DeployedRulesHash`, `MigratedFromV2`,
                                                           MIN(`CanonicalTemplateId`) AS CanonicalTemplateId
                                                    FROM (
                                                        SELECT `IdsRuleId`, `ClusterId`, `CanonicalIdsRuleToHostRelationIdFont`, `State`,
                                                               `RelatedJob`, `JobStartedAt`, `JobEndedAt`, `JobSucceeded`,
                                                               `LastWarning`, `LastError`,
                                                               `DeployedToHost`, `DeployedRulesHash`, IFNULL(`MigratedFromV2`, 0) AS `MigratedFromV2`,
                                                               CASE WHEN `TemplateId` > 0 THEN `TemplateId`
                                                                 WHEN JSON_VALUE(`CanonicalIdsRuleToHostRelationIdFont`, '$.TemplateId') IS NOT NULL
                                                                   THEN JSON_VALUE(`CanonicalIdsRuleToHostRelationIdFont`, '$.TemplateId')
                                                                   ELSE NULL END AS CanonicalTemplateId
                                                        FROM `IdsRuleToHostRelations`
                                                        WHERE `State` = {status}
                                                          AND TemplateId IS NULL
                                                          AND INSTR(`CanonicalIdsRuleToHostRelationIdFont`, '"TemplateId":') > 0
                                                    ) all_g
                                                    GROUP BY `IdsRuleId`, `ClusterId`, `CanonicalIdsRuleToHostRelationIdFont`, `State`,
                                                             `RelatedJob`, `JobStartedAt`, `JobEndedAt`, `JobSucceeded`,
                                                             `LastWarning`, `LastError`,
                                                             `DeployedToHost`, `DeployedRulesHash`, `MigratedFromV2`
                                                ) all_group
                                                GROUP BY `CanonicalTemplateId`
                                            ) `merge` ON `merge`.`CanonicalTemplateId` = t.`Id`
                                            SET t.`DeployedRulesCount` = t.`DeployedRulesCount` - `merge`.`DeleteCount`;
                                            """);

                                var ids = batch.Select(s => s.Id).Select(i => i.ToString()).ToArray();
                                await RepointReferencesAndDeleteBatchAsync(dbContext, ids, duplicateToCanonical, logger);
                                batch.Clear();
                            }

                            // rowsProcessed counts every row read for this state, including the
                            // rows in the final partial batch.
                            logger.LogInformation(
                                "Migration v2.9.0 → v3.0.0: Deduplication for state '{State}' completed ({Count} rows processed).",
                                status, rowsProcessed);
                        }

                        logger.LogInformation(
                            "Migration v2.9.0 → v3.0.0: Deduplication completed. {Count} duplicate template(s) collapsed to their canonical template.",
                            duplicateToCanonical.Count);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogCritical(ex, "Migration v2.9.0 → v3.0.0: Failed to migrate host interface configuration and related deployment template / deploy policy.");
                // Host and feed changes already saved, template remaps already run and batches
                // already flushed all stay applied when a later statement fails.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Looks the template up in three places in turn: the in-memory cache under its generated
        /// name, then the database by exact name, then a fresh insert. Each path leaves the id in
        /// the cache, so later rows with the same name make no query. SingleOrDefaultAsync throws
        /// if two existing templates share the name, and the caller's catch turns that into false.
        /// </summary>
        private static async Task<long> GetOrCreateMigratedDeploymentTemplateAsync(
            BrameRixContext dbContext,
            Dictionary<string, long> templateIdCache,
            WhereToDeploy whereToDeploy,
            List<long> clusterIds,
            Dictionary<long, string> clusterNameById,
            ILogger logger)
        {
            // The name depends only on the scope and the cluster list, not on the policies, so it
            // is the sole identity used here to reuse a template.
            var previewName = MigratedDeploymentTemplateName(whereToDeploy, clusterIds, clusterNameById);
            if (templateIdCache.TryGetValue(previewName, out var cachedTemplateId))
            {
                return cachedTemplateId;
            }

            var existingTemplate = await dbContext.IdsRuleDeploymentTemplates.SingleOrDefaultAsync(t => t.Name == previewName);
            if (existingTemplate is not null)
            {
                templateIdCache[previewName] = existingTemplate.Id;
                return existingTemplate.Id;
            }

            // A new template always starts with NotDeployed for new clusters and, inside the
            // insert, NotDeployed for new resources; the legacy flags are written to each relation
            // row by the caller instead.
            var newClusterPolicy = NewClusterDeploymentPolicy.NotDeployed;
            // Include for SelectedClusters and Exclude for any other scope, matching the choice
            // the caller made from the State text.
            var relationshipType = whereToDeploy == WhereToDeploy.SelectedClusters
                ? DeploymentRelationshipType.Include
                : DeploymentRelationshipType.Exclude;

            var createdTemplateId = await InsertMigratedDeploymentTemplateAsync(
                dbContext,
                previewName,
                newClusterPolicy,
                relationshipType,
                clusterIds);

            templateIdCache[previewName] = createdTemplateId;
            logger.LogInformation(
                "Migration v2.8.0 → v2.9.0: Created deployment template {Name} for tracked rules.",
                previewName);
            return createdTemplateId;
        }

        /// <summary>
        /// Builds a readable template name that fits MigratedDeploymentTemplateNameMaxLength runes.
        /// It tries, in order, the full list of cluster names, then fewer names with a "... +N
        /// more" tail and a hash of the ids, and finally a cluster count with the hash. Clusters
        /// missing from clusterNameById appear as ID:&lt;id&gt;, so ids 3 and 9 with the map {3:
        /// "edge"} outside the SelectedClusters scope give "Exclude clusters [edge, ID:9] -
        /// Auto-migrated".
        /// </summary>
        internal static string MigratedDeploymentTemplateName(
            WhereToDeploy whereToDeploy,
            List<long> clusterIds,
            Dictionary<long, string> clusterNameById,
            bool withClusterIdsHash = false)
        {
            var scopePrefix = whereToDeploy == WhereToDeploy.SelectedClusters
                ? "Include clusters ["
                : "Exclude clusters [";
            // The hash covers the ids in the order given, joined by commas, so [1, 2] and [2, 1]
            // hash differently; the first 12 lowercase hex digits (48 bits of the SHA-256) are
            // kept, and they appear only in shortened names or when withClusterIdsHash is set.
            var clusterIdsHash = Convert.ToHexStringLower(
                SHA256.HashData(Encoding.UTF8.GetBytes(string.Join(",", clusterIds))))[..12];
            var clusterNames = clusterIds
                .Select(id => clusterNameById.TryGetValue(id, out var name) ? name : $"ID:{id}")
                .ToList();
            // withClusterIdsHash adds " #" and the hash inside the brackets even when the full
            // list fits; GetOrCreateMigratedDeploymentTemplateAsync uses the default, so its
            // full-length names carry no hash.
            var templateName = withClusterIdsHash
                ? scopePrefix + string.Join(", ", clusterNames) + " #" + clusterIdsHash + "] - Auto-migrated"
                : scopePrefix + string.Join(", ", clusterNames) + "] - Auto-migrated";

            // The limit is checked against runes, not UTF-16 code units.
            if (CharacterCount(templateName) <= MigratedDeploymentTemplateNameMaxLength)
            {
                return templateName;
            }

            // Drops names from the end one at a time, starting with all but one: with 40 names,
            // namesToShow runs 39, 38, ... 1, and the first candidate within the limit, such as
            // "Include clusters [a, b, ... +38 more #<hash>] - Auto-migrated", is returned. With a
            // single cluster the loop does not run.
            for (var namesToShow = clusterNames.Count - 1; namesToShow > 0; namesToShow--)
            {
                var shortenedName = scopePrefix +
                    string.Join(", ", clusterNames.Take(namesToShow)) +
                    ", ... +" + (clusterNames.Count - namesToShow) + " more " +
                    "#" + clusterIdsHash + "] - Auto-migrated";

                if (CharacterCount(shortenedName) <= MigratedDeploymentTemplateNameMaxLength)
                {
                    return shortenedName;
                }
            }

            // Last resort, reached when even one name plus the tail is too long or a lone name was
            // too long: only the scope, the count and the hash remain, as in "Exclude clusters [3
            // cluster(s) #<hash>] - Auto-migrated", which stays short by construction and is
            // returned without a length check.
            return scopePrefix + clusterNames.Count + " cluster(s) " +
                "#" + clusterIdsHash + "] - Auto-migrated";
        }

        /// <summary>
        /// Counts Unicode scalar values, so a character outside the Basic Multilingual Plane counts
        /// once where string.Length would count its two UTF-16 units; EnumerateRunes yields U+FFFD
        /// for an unpaired surrogate and counts it once.
        /// </summary>
        private static int CharacterCount(string text)
            => text.EnumerateRunes().Count();

        /// <summary>
        /// Inserts one template row and one DeploymentTemplateClusterRelationship row per cluster
        /// inside a single transaction, then returns the new template's id, which it reads back by
        /// name rather than taking it from the insert.
        /// </summary>
        private static async Task<long> InsertMigratedDeploymentTemplateAsync(
            BrameRixContext dbContext,
            string name,
            NewClusterDeploymentPolicy newClusterPolicy,
            DeploymentRelationshipType relationshipType,
            List<long> clusterIds)
        {
            // One timestamp serves both CreatedAt and UpdatedAt, so a new template starts with the
            // two equal.
            var now = DateTime.UtcNow;
            // await using disposes the transaction at method exit; if anything throws before
            // CommitAsync, disposal rolls back the template and any relationships already
            // inserted.
            await using var transaction = await dbContext.Database.BeginTransactionAsync();

            // ExecuteSqlAsync turns every interpolated value into a parameter, including the fixed
            // description and creator texts; NewResourcePolicy is always NotDeployed here.
            await dbContext.Database.ExecuteSqlAsync($"""
                INSERT INTO `IdsRuleDeploymentTemplates`
                    (`Name`, `Description`, `NewClusterPolicy`, `NewResourcePolicy`, `CreatedBy`, `CreatedAt`, `UpdatedAt`)
                   VALUES
                    ({name}, {"Auto-generated during v2.9.0 to v3.0.0 migration."}, {(int)newClusterPolicy}, {(int)NewResourceDeploymentPolicy.NotDeployed}, {"System (Migration)"}, {now}, {now})
                """);

            // Reads the id back by exact name; SingleAsync requires exactly one match, which holds
            // because the caller found no template with this name before inserting.
            var templateId = await dbContext.IdsRuleDeploymentTemplates
                .Where(t => t.Name == name)
                .Select(t => t.Id)
                .SingleAsync();

            // Every relationship gets the same type, so a template is wholly include-scoped or
            // wholly exclude-scoped; an empty cluster list yields a template with no
            // relationships.
            foreach (var clusterId in clusterIds)
            {
                await dbContext.Database.ExecuteSqlAsync($"""
                    INSERT INTO `DeploymentTemplateClusterRelationship` (`TemplateId`, `ClusterId`, `RelationshipType`)
                       VALUES ({templateId}, {clusterId}, {(int)relationshipType})
                    """);
            }

            await transaction.CommitAsync();
            return templateId;
        }

        /// <summary>
        /// Deserializes a JSON-encoded list of host interfaces and returns it as a structured list.
        /// Returns an empty list when the input is null/empty, or when deserialization fails;
        /// in the latter case a warning is logged with the host FQDN and the original JSON.
        /// </summary>
        /// <param name="interfacesToMonitorJson">JSON-encoded array of <see cref="HostInterface"/> objects.</param>
        /// <param name="logger">The logger used to record deserialization failures.</param>
        /// <param name="hostFqdn">The host identifier, included in deserialization warnings.</param>
        /// <returns>The deserialized list of host interfaces, or an empty list on failure or null input.</returns>
        private static List<HostInterface> DeserializeInterfacesToMonitor(string interfacesToMonitorJson, ILogger logger, string hostFqdn)
        {
            if (string.IsNullOrWhiteSpace(interfacesToMonitorJson))
            {
                return new List<HostInterface>();
            }

            try
            {
                // The JSON text null deserializes to a null list, which becomes an empty one
                // below; default serializer options match property names case-sensitively, and
                // only JsonException is caught, so any other exception reaches the caller.
                var result = JsonSerializer.Deserialize<List<HostInterface>>(interfacesToMonitorJson);

                return result ?? new List<HostInterface>();
            }
            catch (JsonException ex)
            {
                logger.LogWarning(ex, "Failed to deserialize InterfacesToMonitor JSON for host {FQDN}, returning empty list. JSON: {Json}", hostFqdn, interfacesToMonitorJson);
                return new List<HostInterface>();
            }
        }

        /// <summary>
        /// Deserializes a JSON array of <see cref="Cluster"/> objects into a list.
        /// Returns an empty list when the JSON is null, empty, or cannot be parsed.
        /// </summary>
        private static List<Cluster> DeserializeFeedClusters(string clustersJson, ILogger logger, string feedName)
        {
            if (string.IsNullOrWhiteSpace(clustersJson))
            {
                return new List<Cluster>();
            }

            try
            {
                // Same contract as DeserializeInterfacesToMonitor: JSON null becomes an empty
                // list, a JsonException is logged as a warning with the feed name and raw JSON,
                // and any other exception propagates.
                var result = JsonSerializer.Deserialize<List<Cluster>>(clustersJson);

                return result ?? new List<Cluster>();
            }
            catch (JsonException ex)
            {
                logger.LogWarning(ex, "Failed to deserialize Clusters JSON for feed {FeedName}, returning empty list. JSON: {Json}", feedName, clustersJson);
                return new List<Cluster>();
            }
        }

        /// <summary>
        /// Performs data migration from IDS Tower version 3.0.0 to 3.1.0.
        /// </summary>
        /// <param name="dbContext">The database context used to access and modify the IDS Tower database during the migration process. Must not be
        /// null.</param>
        /// <param name="serviceProvider">The service provider used to resolve required services for the migration. Must not be null.</param>
        /// <param name="logger">The logger used to record migration progress and errors. Must not be null.</param>
        /// <returns><see langword="true"/> if the migration completes successfully; otherwise, <see langword="false"/>.</returns>
        public static async Task<bool> From__V3_0_0__To__V3_1_0(BrameRixContext dbContext, IServiceProvider serviceProvider, ILogger logger)
        {
            logger.LogInformation("Starting migration from v3.0.0 to v3.1.0: Enforcing required indexes.");

            var execAssembly = System.Reflection.Assembly.GetExecutingAssembly();

            try
            {
                // Index script first; if it fails, the step returns false before any rule is read.
                dbContext.ExecutePrebuiltScriptFromResource(
                    logger,
                    execAssembly,
                    "BrameRix.Data.DatabaseMigrationFunctions.Migration_From_V3_0_0_To_3_1_0.sql");
            }
            catch (Exception ex)
            {
                logger.LogCritical(ex, "Migration v3.0.0 → v3.1.0: Failed to enforce missing indexes.");
                return false;
            }

            // Disposed when the method returns; the parser created from it is used by
            // LogOverridesForReviewAsync at the end, so it must stay alive until then.
            using var resourceManager = new ResourceManager(NullLogger<ResourceManager>.Instance);
            var customizingColumnIdsParser = CreateRuleParser(dbContext, resourceManager);

            // Latest person-made value per rule and value from the change history (see
            // LoadLatestUserValueChangesAsync).
            var latestUserChanges = await LoadLatestUserValueChangesAsync(dbContext);

            // The reconciliation of the classification override with the latest user change
            // is left out (DatabaseMigrationFunctions.6.cs): the model has no classification
            // override, so no rule text is found unreadable here.
            var unreadableRuleIds = new HashSet<long>();

            try
            {
                // A failure here ends the step with false.
                await AlignOverrideColumnCollationsAsync(dbContext, logger);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Migration v3.0.0 → v3.1.0: failed to give the rules' override columns the character set and collation of the columns they override, error message: {Msg}", ex.Message);
                return false;
            }

            // Clears the feeds' download hashes; unlike the 3.2.0 step, this call has no try of
            // its own, so its exceptions propagate.
            await ResetFeedDownloadHashesAsync(dbContext, logger);

            // Dates the existing rows; a false result, already logged inside, ends the step.
            var backfilled = await BackfillCreatedAndUpdatedTimestampsAsync(dbContext, logger);
            if (!backfilled)
            {
                return false;
            }

            // Review logging runs last and uses the parser, history and unreadable ids produced
            // above; neither call is wrapped in a try here.
            await LogOverridesForReviewAsync(dbContext, customizingColumnIdsParser, latestUserChanges, unreadableRuleIds, logger);
            await CollectRuleValueOverridesKeptAsync(dbContext, logger);

            return true;
        }

        private static async System.Threading.Tasks.Task<LatestUserValueChanges>
            LoadLatestUserValueChangesAsync(BrameRixContext dbContext)
        {
            // Only these four value kinds are read; changes to any other item are ignored.
            var valueItems = new System.Collections.Generic.List<RuleChangedItem>(4)
            {
                RuleActionValue.HistoryItem,
                RulePriorityValue.HistoryItem,
                RuleTargetValue.HistoryItem,
                RuleThresholdValue.HistoryItem
            };
            System.Linq.IQueryable<RuleChange> filteredChanges = dbContext.RuleChanges
                .Where(c => valueItems.Contains(c.ChangedItem) && c.CreatedBy != RuleValueOverridesChangedBy);
            // For each signature and item, the highest change Id is taken as the latest change.
            System.Linq.IQueryable<long> latestChangeIds = filteredChanges
                .GroupBy(c => new {
                    c.SignatureId,
                    c.ChangedItem
                }).Select(changes => changes.Max((RuleChange c) => c.Id));
            // A second query fetches the rows for those Ids, with the grouping kept as a subquery.
            var latestRows = await dbContext.RuleChanges
                .Where(c => latestChangeIds.Contains(c.Id)).Select(c => new { c.SignatureId, c.ChangedItem, c.NewValue })
                .ToListAsync();
            // Each group yields one Id, so the (SignatureId, ChangedItem) keys are unique and map to
            // that change's NewValue.
            return new LatestUserValueChanges(latestRows.ToDictionary(c => (c.SignatureId, c.ChangedItem), c => c.NewValue));
        }

        /// <summary>
        /// Makes the rules' text value and override columns compare the same way.
        /// Each override column in <see cref="StringOverrideColumns"/> whose character set or collation differs from
        /// the column it overrides is given the character set and collation of that column.
        /// </summary>
        private static async Task AlignOverrideColumnCollationsAsync(BrameRixContext dbContext, ILogger logger)
        {
            // Reads the character set and collation of every IDSRules column in the connection's
            // current schema; the table name is sent as a parameter, and the aliases match
            // RuleColumnCharacterSet's property names.
            var columns = await dbContext.Database.SqlQuery<RuleColumnCharacterSet>($"""
                SELECT COLUMN_NAME AS ColumnName,
                       CHARACTER_SET_NAME AS CharacterSetName,
                       COLLATION_NAME AS CollationName
                FROM information_schema.COLUMNS
                WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = {"IDSRules"}
                """).ToListAsync();

            // Column names are matched ignoring case.
            var columnByName = columns.ToDictionary(c => c.ColumnName, StringComparer.OrdinalIgnoreCase);

            var modifyClauses = new List<string>();
            foreach (var (valueColumn, overrideColumn) in StringOverrideColumns)
            {
                // ColumnOf throws if either column is absent, which the callers turn into a logged
                // false.
                var valueColumns = ColumnOf(columnByName, valueColumn);
                var overrideColumns = ColumnOf(columnByName, overrideColumn);

                // A pair already equal in both character set and collation, ignoring case, needs
                // no change.
                if (string.Equals(overrideColumns.CharacterSetName, valueColumns.CharacterSetName, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(overrideColumns.CollationName, valueColumns.CollationName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // These names are spliced into SQL text rather than bound, so each must pass
                // SqlNameOrThrow first.
                var characterSet = SqlNameOrThrow(valueColumns.CharacterSetName, valueColumn);
                var collation = SqlNameOrThrow(valueColumns.CollationName, valueColumn);

                // Redefines the override column as a nullable varchar of 255 characters with the
                // value column's character set and collation.
                modifyClauses.Add($"MODIFY `{overrideColumn}` varchar({MigratedDeploymentTemplateNameMaxLength}) CHARACTER SET {characterSet} COLLATE {collation} NULL");

                logger.LogInformation(
                    "Migration v3.1.0 → v3.2.0: changing column IDSRules.{OverrideColumn} from {CurrentCharacterSet} {CurrentCollation} to {CharacterSet} {Collation}, the character set and collation of IDSRules.{ValueColumn}, so the two can be compared.",
                    overrideColumn, overrideColumns.CharacterSetName, overrideColumns.CollationName, characterSet, collation, valueColumn);
            }

            if (modifyClauses.Count == 0)
            {
                return;
            }

            // All pending changes go into one ALTER TABLE, so two mismatched pairs give "ALTER
            // TABLE `IDSRules` MODIFY `A` ..., MODIFY `B` ..."; when every pair already matched,
            // no statement runs.
            await dbContext.Database.ExecuteSqlRawAsync("ALTER TABLE `IDSRules` " + string.Join(", ", modifyClauses));
        }

        private static RuleColumnCharacterSet ColumnOf(Dictionary<string, RuleColumnCharacterSet> columns, string columnName)
        {
            // Throws InvalidOperationException naming the absent column instead of returning a
            // default.
            if (!columns.TryGetValue(columnName, out var column))
            {
                throw new InvalidOperationException($"The IDSRules table has no {columnName} column.");
            }

            return column;
        }

        /// <summary>
        /// Returns a character set or collation name the upgrade can write into the altered column.
        /// Throws when a name has anything other than letters, digits and underscores, so that nothing else can be written.
        /// </summary>
        internal static string SqlNameOrThrow(string name, string columnName)
        {
            // Accepts only ASCII letters, digits and underscores: utf8mb4 and utf8mb4_general_ci
            // pass, while NULL (which information_schema reports for non-text columns) or any name
            // with a space, quote or hyphen throws.
            if (string.IsNullOrEmpty(name) || !name.All(c => char.IsAsciiLetterOrDigit(c) || c == '_'))
            {
                throw new InvalidOperationException($"The character set or collation of IDSRules.{columnName}, '{name}', is not a name this upgrade writes into SQL.");
            }

            return name;
        }

        /// <summary>
        /// Gives the rows created before the upgrade a creation time and a last-change time.
        /// </summary>
        private static async Task<bool> BackfillCreatedAndUpdatedTimestampsAsync(BrameRixContext dbContext, ILogger logger)
        {
            // One time shared by every table, so rows without evidence all get the same instant;
            // each helper saves its own table, so when one throws, the tables before it stay dated
            // and the step returns false.
            var upgradedAt = DateTime.UtcNow;
            try
            {
                await BackfillConfGroupTimestampsAsync(dbContext, upgradedAt, logger);
                await BackfillHostTimestampsAsync(dbContext, upgradedAt, logger);
                await BackfillClusterTimestampsAsync(dbContext, upgradedAt, logger);
                await BackfillConfigurationProfileTimestampsAsync(dbContext, upgradedAt, logger);
                await BackfillUserTimestampsAsync(dbContext, upgradedAt, logger);
                await BackfillSettingTimestampsAsync(dbContext, upgradedAt, logger);
                // The configuration files and rulesets that BackfillTimestampsWithoutEvidenceAsync
                // dates (DatabaseMigrationFunctions.6.cs) are not tables of this model.
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Migration v3.1.0 → v3.2.0: failed to date the existing configuration rows, error message: {Msg}, inner exception: {IE}", ex.Message, ex.InnerException?.Message);
                return false;
            }

            return true;
        }

        private static async Task BackfillConfGroupTimestampsAsync(BrameRixContext dbContext, DateTime upgradedAt, ILogger logger)
        {
            // A conf group names no deployment template in this model, so no group has evidence of
            // an earlier change and every group is dated at the upgrade.
            var createdBy = new Dictionary<string, DateTime>();

            var groups = await dbContext.ConfGroups.ToListAsync();
            foreach (var group in groups)
            {
                // Both times get the same value: the evidence when it predates the upgrade,
                // otherwise upgradedAt.
                group.CreatedAt = EvidenceBeforeTheUpgradeOr(createdBy, group.Id.ToString(), upgradedAt);
                group.UpdatedAt = group.CreatedAt;
            }

            await dbContext.SaveChangesAsync();

            // Every group received both times, hence groups.Count for both figures.
            LogTimestampsDated(logger, nameof(ConfGroup), groups.Count, groups.Count);
        }

        private static async Task BackfillClusterTimestampsAsync(BrameRixContext dbContext, DateTime upgradedAt, ILogger logger)
        {
            // The model keeps no cluster operation logs, so no cluster has evidence of an earlier
            // change.
            var lastUpdated = new Dictionary<string, DateTime>();

            var clusters = await dbContext.Clusters.ToListAsync();
            var updatedClustersCount = 0;
            foreach (var cluster in clusters)
            {
                // CreatedAt is the evidence if it predates upgradedAt, else upgradedAt.
                cluster.CreatedAt = EvidenceBeforeTheUpgradeOr(lastUpdated, cluster.Id.ToString(), upgradedAt);

                // Without usable evidence, UpdatedAt copies CreatedAt, which is upgradedAt, and
                // the cluster is counted; with evidence from before the upgrade, CreatedAt and
                // UpdatedAt both end up as that log time.
                if (!lastUpdated.TryGetValue(cluster.Id.ToString(), out var changedAt) || !(changedAt < upgradedAt))
                {
                    cluster.UpdatedAt = cluster.CreatedAt;
                    ++updatedClustersCount;
                    continue;
                }

                //It was changed before the upgrade, so it is treated as changed before the upgrade.
                cluster.UpdatedAt = changedAt;
            }

            await dbContext.SaveChangesAsync();

            // Clusters dated from evidence are reported as the first figure and clusters given
            // upgradedAt as the second.
            LogTimestampsDated(logger, nameof(Cluster), clusters.Count - updatedClustersCount, updatedClustersCount);
        }

        private static async Task BackfillHostTimestampsAsync(BrameRixContext dbContext, DateTime upgradedAt, ILogger logger)
        {
            // The model keeps no host monitoring logs, so no host has evidence of an earlier
            // change.
            var lastUpdated = new Dictionary<string, DateTime>();

            var hosts = await dbContext.Hosts.ToListAsync();
            var updatedHostsCount = 0;
            foreach (var host in hosts)
            {
                // Same rule as for clusters: evidence before upgradedAt sets both times to it,
                // while anything else sets both to upgradedAt and counts the host.
                host.CreatedAt = EvidenceBeforeTheUpgradeOr(lastUpdated, host.Id.ToString(), upgradedAt);

                if (!lastUpdated.TryGetValue(host.Id.ToString(), out var changedAt) || !(changedAt < upgradedAt))
                {
                    host.UpdatedAt = host.CreatedAt;
                    ++updatedHostsCount;
                    continue;
                }

                //It was changed before the upgrade, so it is treated as changed before the upgrade.
                host.UpdatedAt = changedAt;
            }

            await dbContext.SaveChangesAsync();

            LogTimestampsDated(logger, nameof(BrameRix.Models.Host), hosts.Count - updatedHostsCount, updatedHostsCount);
        }

        private static async Task BackfillConfigurationProfileTimestampsAsync(BrameRixContext dbContext, DateTime upgradedAt, ILogger logger)
        {
            // The model keeps no configuration edit history, so no profile has evidence of an
            // earlier change.
            var evidenceByProfileId = new Dictionary<string, DateTime>();

            var profiles = await dbContext.ConfigurationProfiles.ToListAsync();
            foreach (var profile in profiles)
            {
                // Only CreatedAt is set and UpdatedAt is left as stored, hence updated: 0 in the
                // log.
                profile.CreatedAt = EvidenceBeforeTheUpgradeOr(evidenceByProfileId, profile.Id.ToString(), upgradedAt);
            }

            await dbContext.SaveChangesAsync();

            LogTimestampsDated(logger, nameof(ConfigurationProfile), profiles.Count, updated: 0);
        }

        private static async Task BackfillUserTimestampsAsync(BrameRixContext dbContext, DateTime upgradedAt, ILogger logger)
        {
            // The model keeps no configuration edit history, so no user has evidence of an
            // earlier change.
            var evidenceByUsername = new Dictionary<string, DateTime>();

            var users = await dbContext.Users.ToListAsync();
            foreach (var user in users)
            {
                // A user with a null username, or with no evidence from before the upgrade, gets
                // upgradedAt.
                user.CreatedAt = EvidenceBeforeTheUpgradeOr(evidenceByUsername, user.UserName, upgradedAt);
            }

            await dbContext.SaveChangesAsync();

            LogTimestampsDated(logger, nameof(User), users.Count, updated: 0);
        }

        private static async Task BackfillSettingTimestampsAsync(BrameRixContext dbContext, DateTime upgradedAt, ILogger logger)
        {
            // The model keeps no configuration edit history, so no setting has evidence of an
            // earlier change.
            var evidenceByKey = new Dictionary<string, DateTime>();

            var settings = await dbContext.Settings.ToListAsync();
            foreach (var setting in settings)
            {
                setting.CreatedAt = EvidenceBeforeTheUpgradeOr(evidenceByKey, setting.Name, upgradedAt);
            }

            await dbContext.SaveChangesAsync();

            LogTimestampsDated(logger, "Setting", settings.Count, updated: 0);
        }

        /// <summary>
        /// Gives a row the time of its evidence, or the upgrade's time when there is no evidence from before the upgrade.
        /// </summary>
        private static DateTime EvidenceBeforeTheUpgradeOr(Dictionary<string, DateTime> evidenceByKey, string? key, DateTime upgradedAt)
        {
            // Returns upgradedAt for a null key, a missing key or evidence at or after upgradedAt;
            // the negated comparison treats equal times as not before.
            if (key is null || !evidenceByKey.TryGetValue(key, out var changedAt) || !(changedAt < upgradedAt))
            {
                return upgradedAt;
            }

            return changedAt;
        }

        private static void LogTimestampsDated(ILogger logger, string rowName, int created, int updated)
            => logger.LogInformation("Migration v3.1.0 → v3.2.0: dated {Created} {RowName} row(s) with a creation time and {Updated} with a last-change time.", created, rowName, updated);

        /// <summary>
        /// Performs the database migration from version 3.1.0 to version 3.2.0.
        /// </summary>
        /// <remarks>Aligns the override columns' collations, separates the rules' user overrides from the values their
        /// rule text says, clears the feeds' download hashes, dates the existing rows and logs the overrides kept for review.</remarks>
        /// <param name="dbContext">The database context used to access and modify the IDS Tower database during the migration process. Must not be
        /// null.</param>
        /// <param name="serviceProvider">The service provider used to resolve required services for the migration. Must not be null.</param>
        /// <param name="logger">The logger used to record migration progress and errors. Must not be null.</param>
        /// <returns><see langword="true"/> if the migration completes successfully; otherwise, <see langword="false"/>.</returns>
        public static Task<bool> From__V3_1_0__To__V3_2_0(BrameRixContext dbContext, IServiceProvider serviceProvider, ILogger logger)
            => From__V3_1_0__To__V3_2_0(dbContext, logger, RuleValueOverridesBatchSize);

        /// <summary>
        /// Runs the stages in order, each behind its own error handling. Collation alignment, rule
        /// classification, the feed hash reset and the timestamp backfill end the step with false
        /// on failure. The two logging stages at the end only log their failure, and the step still
        /// returns true. batchSize goes to ClassifyEveryRuleAsync.
        /// </summary>
        internal static async Task<bool> From__V3_1_0__To__V3_2_0(BrameRixContext dbContext, ILogger logger, int batchSize)
        {
            logger.LogInformation("Starting migration from v3.1.0 to v3.2.0: separating the rules' user overrides from the values their rule text says.");

            try
            {
                // Runs first; if it throws, no rule, feed or timestamp is touched.
                await AlignOverrideColumnCollationsAsync(dbContext, logger);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Migration v3.1.0 → v3.2.0: failed to give the rules' override columns the character set and collation of the columns they override, error message: {Msg}, inner exception: {IE}", ex.Message, ex.InnerException?.Message);
                return false;
            }

            // Lives until the method returns because the parser built from it is used again for
            // the review logging at the end.
            using var resourceManager = new ResourceManager(NullLogger<ResourceManager>.Instance);
            var parser = CreateRuleParser(dbContext, resourceManager);
            LatestUserValueChanges latestUserChanges;
            IReadOnlySet<long> unreadableRuleIds;
            try
            {
                // The person-made history is loaded once, and the same instance feeds both
                // classification and the review log.
                latestUserChanges = await LoadLatestUserValueChangesAsync(dbContext);
                // Returns the ids of rules it could not read, which the review log receives later.
                unreadableRuleIds = await ClassifyEveryRuleAsync(dbContext, parser, latestUserChanges, batchSize, logger);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Migration v3.1.0 → v3.2.0: failed to separate the rules' user overrides from their rule text values, error message: {Msg}, inner exception: {IE}", ex.Message, ex.InnerException?.Message);
                return false;
            }

            try
            {
                // Feed hashes are cleared only after every rule was classified without error.
                await ResetFeedDownloadHashesAsync(dbContext, logger);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Migration v3.1.0 → v3.2.0: failed to clear the feeds' download hashes, error message: {Msg}, inner exception: {IE}", ex.Message, ex.InnerException?.Message);
                return false;
            }

            var backfilled = await BackfillCreatedAndUpdatedTimestampsAsync(dbContext, logger);
            if(!backfilled)
            {
                return false;
            }

            try
            {
                // Logging only: a failure here is reported but neither undoes nor fails the
                // upgrade.
                await LogOverridesForReviewAsync(dbContext, parser, latestUserChanges, unreadableRuleIds, logger);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Migration v3.1.0 → v3.2.0: failed to list the rule overrides kept for review, error message: {Msg}", ex.Message);
            }

            try
            {
                await CollectRuleValueOverridesKeptAsync(dbContext, logger);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Migration v3.1.0 → v3.2.0: failed to check the threshold overrides for ones Suricata 8 cannot load, error message: {Msg}", ex.Message);
            }

            return true;
        }

        /// <summary>
        /// Builds the IDSRuleService the migration uses as its rule parser, over the migration's
        /// context, with a default AppConfig, a DateTimeProvider, the caller's ResourceManager and
        /// a no-op logger; two dependencies are passed as null!, so only members that never use
        /// them may be called on it.
        /// </summary>
        private static IDSRuleService CreateRuleParser(BrameRixContext dbContext, ResourceManager resourceManager)
        {
            return new IDSRuleService(
                dbContext,
                null!,
                null!,
                Options.Create(new AppConfig()),
                new DateTimeProvider(),
                resourceManager,
                NullLogger<IDSRuleService>.Instance);
        }
    }
}
