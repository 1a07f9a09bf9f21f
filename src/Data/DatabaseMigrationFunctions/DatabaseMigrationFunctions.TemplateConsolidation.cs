/*
 * The 3.0.0 step's template consolidation, batch by batch: ReadSnapshot takes the relation row a
 * reader is on, and RepointReferencesAndDeleteBatchAsync moves a batch of relations from each
 * duplicate template to its canonical one.
 */
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameRix.Data.DatabaseMigrationFunctions
{
    public static partial class DatabaseMigrationFunctions
    {
        /// <summary>
        /// The relation row the reader is on, by the Id its first column holds; the template it
        /// moves to is settled per batch from duplicateToCanonical.
        /// </summary>
        private static RelationSnapshot ReadSnapshot(DbDataReader reader, IReadOnlyDictionary<long, long> duplicateToCanonical)
            => new RelationSnapshot(reader.GetInt64(0));

        /// <summary>
        /// Points the batch's relations on a duplicate template at its canonical template. A
        /// relation whose rule already has one on the canonical template is deleted instead, as a
        /// rule holds one relation per template (the unique key the 2.9.0 step adds).
        /// </summary>
        private static async Task RepointReferencesAndDeleteBatchAsync(BrameRixContext dbContext, string[] ids, IReadOnlyDictionary<long, long> duplicateToCanonical, ILogger logger)
        {
            var idList = string.Join(",", ids);
            foreach (var (duplicateId, canonicalId) in duplicateToCanonical)
            {
                var deleted = await dbContext.Database.ExecuteSqlAsync($"""
                    DELETE r FROM `IdsRuleToHostRelations` r
                    JOIN `IdsRuleToHostRelations` kept ON kept.`RuleId` = r.`RuleId` AND kept.`TemplateId` = {canonicalId}
                    WHERE r.`TemplateId` = {duplicateId} AND FIND_IN_SET(r.`Id`, {idList}) > 0
                    """);
                var repointed = await dbContext.Database.ExecuteSqlAsync($"""
                    UPDATE `IdsRuleToHostRelations` SET `TemplateId` = {canonicalId}
                    WHERE `TemplateId` = {duplicateId} AND FIND_IN_SET(`Id`, {idList}) > 0
                    """);
                if (deleted + repointed > 0)
                {
                    logger.LogDebug("Migration v2.9.0 → v3.0.0: template {Duplicate} → {Canonical}: {Repointed} relation(s) repointed, {Deleted} deleted.", duplicateId, canonicalId, repointed, deleted);
                }
            }
        }
    }
}
