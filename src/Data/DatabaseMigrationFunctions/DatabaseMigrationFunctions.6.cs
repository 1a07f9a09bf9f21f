/*
 * Out of the build: pieces of the upgrade written against another design (rule history by column
 * name, classification overrides, configuration files and rulesets, legacy template names) that
 * nothing in the chain calls. It finds a deployment-template ID for a deploy target and cluster
 * list, loads the newest user-set value per rule and column, reconciles classification overrides,
 * dates configuration files and rulesets, and groups kept threshold overrides by reason. The
 * template lookup checks a cache owned by the caller first. It then tries a new-style name and a
 * legacy name in turn, reusing a template only when its policy and cluster relationships match
 * exactly, and creating one under a free name. Every result is written back to the cache, so a
 * repeated target skips the database.
 */
using System;
using System.Linq;
using BrameRix.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameRix.Data.DatabaseMigrationFunctions;

public static partial class DatabaseMigrationFunctions
{
    public static async System.Threading.Tasks.Task<long> GetOrCreateMigratedDeploymentTemplateIdAsync(
        BrameRixContext dbContext, ILogger logger, WhereToDeploy whereToDeploy, System.Collections.Generic.List<long> clusterIds,
        System.Collections.Generic.Dictionary<string, long> templateIdCache,
        System.Collections.Generic.Dictionary<long, string> clusterNameById)
    {
        // The key joins the target and the IDs in their given order, so [2,1] and [1,2] get
        // separate entries, though both resolve to the same template below.
        string cacheKey = $"{whereToDeploy}|{string.Join(",", clusterIds)}";
        if (templateIdCache.TryGetValue(cacheKey, out var value))
        {
            return value;
        }

        // Selected clusters map to LowestLevelSubCluster relationships with new clusters excluded;
        // any other target uses All relationships and includes new clusters.
        DeploymentRelationshipType relationshipType = ((whereToDeploy == WhereToDeploy.SelectedClusters) ? DeploymentRelationshipType.LowestLevelSubCluster : DeploymentRelationshipType.All);
        NewClusterDeploymentPolicy deploymentPolicy = ((whereToDeploy == WhereToDeploy.SelectedClusters) ? NewClusterDeploymentPolicy.Exclude : NewClusterDeploymentPolicy.Include);
        string newTemplateName = MigratedDeploymentTemplateName(whereToDeploy, clusterIds, clusterNameById, legacyName: false);
        string legacyTemplateName = MigratedDeploymentTemplateName(whereToDeploy, clusterIds, clusterNameById, legacyName: true);
        string[] templateNames = new string[2] { newTemplateName, legacyTemplateName };
        // The new name is tried first, and a free name ends the loop by inserting under it, so the
        // legacy name is only checked when the new name is held by a mismatching template.
        foreach (string templateName in templateNames)
        {
            var existing = await dbContext.IdsRuleDeploymentTemplates.Where((IdsRuleDeploymentTemplate t) => t.Name == templateName).Select(t => new { t.Id, t.NewClusterPolicy })
                .FirstOrDefaultAsync();
            if (existing == null)
            {
                long templateId = await InsertMigratedDeploymentTemplateAsync(dbContext, templateName, deploymentPolicy, relationshipType, clusterIds);
                logger.LogInformation("Created deployment template '{TemplateName}' (ID: {TemplateId}) for {RelationType} {Count} cluster(s)", templateName, templateId, relationshipType, clusterIds.Count);
                templateIdCache[cacheKey] = templateId;
                return templateId;
            }
            var relationships = await dbContext.Set<DeploymentTemplateClusterRelationship>().Where((DeploymentTemplateClusterRelationship r) => r.TemplateId == existing.Id).Select(r => new { r.ClusterId, r.RelationshipType })
                .ToListAsync();
            bool canReuse;
            if (existing.NewClusterPolicy == deploymentPolicy)
            {
                // Every relationship must carry the expected type, and the cluster IDs must match
                // in any order; stored 3,1 matches requested 1,3. SequenceEqual also compares
                // counts, so duplicate IDs must match too.
                canReuse = relationships.All(r => r.RelationshipType == relationshipType) && relationships.Select(r => r.ClusterId)
                    .Order()
                    .SequenceEqual(clusterIds.Order());
            }
            else
            {
                canReuse = false;
            }

            if (canReuse)
            {
                logger.LogInformation("Reusing deployment template '{TemplateName}' (ID: {TemplateId}), made by an earlier attempt of this migration", templateName, existing.Id);
                templateIdCache[cacheKey] = existing.Id;
                return existing.Id;
            }

            logger.LogInformation("Deployment template '{TemplateName}' (ID: {TemplateId}) selects other clusters than {WhereToDeploy} [{ClusterIds}], whose name it shares", templateName, existing.Id, whereToDeploy, string.Join(",", clusterIds));
        }
        // Reached only when both names exist and neither matches, leaving no name to create a
        // template under.
        throw new InvalidOperationException($"Deployment templates '{newTemplateName}' and '{legacyTemplateName}' both exist and select other clusters than {whereToDeploy} [{string.Join(",", clusterIds)}]");
    }

    /// <summary>
    /// Builds, per value column of StringOverrideColumns, the latest value a person set on each
    /// rule. History rows with UserId 0 or a username containing "System" are ignored, and the
    /// rest are read newest id first, so the first value seen for a rule is its latest. A rule
    /// with a second person-made change to the same column is dropped altogether: changes id 40
    /// "a" and id 12 "b" on rule 9 leave rule 9 with no entry.
    /// </summary>
    private static async Task<LatestUserValueChanges> LoadLatestUserValueChangesAsync(BrameRixContext dbContext)
    {
        var valueColumns = StringOverrideColumns.Select(static c => c.ValueColumn);
        // Both filters run in SQL: valueColumns becomes an IN list, and whether the "System"
        // test ignores case follows the username column's collation.
        var loaded = await dbContext.IdsRuleChangeHistory
            .Where(h => valueColumns.Contains(h.ColumnNameChanged) && h.UserId != 0 && !h.UserUsername.Contains("System"))
            .OrderByDescending(h => h.Id)
            .Select(static h => new { h.IDSRuleId, h.ColumnNameChanged, h.ChangedTo })
            .ToListAsync();

        // Column names are keys that ignore case, so a history row naming "classificationid"
        // is filed under ClassificationId.
        var latestIdsByColumn = new Dictionary<string, Dictionary<long, string>>(StringComparer.OrdinalIgnoreCase);
        var ambiguousIdsByColumn = new Dictionary<string, HashSet<long>>(StringComparer.OrdinalIgnoreCase);

        foreach (var change in loaded)
        {
            if (!latestIdsByColumn.TryGetValue(change.ColumnNameChanged, out var latestById))
            {
                latestById = new Dictionary<long, string>();
                latestIdsByColumn[change.ColumnNameChanged] = latestById;
            }

            // TryAdd keeps the first, newest value for each rule; a later, older row for the
            // same rule fails to add and marks the rule ambiguous.
            if (latestById.TryAdd(change.IDSRuleId, change.ChangedTo))
            {
                continue;
            }

            if (!ambiguousIdsByColumn.TryGetValue(change.ColumnNameChanged, out var ambiguousIds))
            {
                ambiguousIds = new HashSet<long>();
                ambiguousIdsByColumn[change.ColumnNameChanged] = ambiguousIds;
            }

            ambiguousIds.Add(change.IDSRuleId);
        }

        // Removal happens after the scan, because removing during it would let a third change
        // of the same rule be added again as if it were the latest.
        foreach (var (column, ambiguousIds) in ambiguousIdsByColumn)
        {
            foreach (var id in ambiguousIds)
            {
                latestIdsByColumn[column].Remove(id);
            }
        }

        // The dictionary has no entry for a column that no person changed.
        return new LatestUserValueChanges(latestIdsByColumn);
    }

    /// <summary>
    /// All of the kept overrides in one pass, grouped by the reason they
    /// are kept.
    /// </summary>
    public static async Task<List<KeptOverride>> KeptOverrdeWarnCollect(BrameRixContext dbContext)
    {
        // Sorting by SID, then newest revision first, carries into each group because grouping
        // keeps source order, so every SID list comes out ascending.
        var rows = await dbContext.IDSRules
            .Where(r => r.SignatureThresholdOverride != null)
            .Select(r => new { r.SignatureId, r.SignatureRev, r.SignatureAction,
                                r.SignatureThresholdOverride })
            .OrderBy(r => r.SignatureId)
            .ThenByDescending(r => r.SignatureRev)
            .ToListAsync();

        // Groups come out in the order each reason first appears, and each count is rows, not
        // distinct SIDs.
        return rows
            .Select(r => new { r.SignatureId, r.SignatureRev, r.SignatureAction,
                                Reason = WhySuricata8CannotLoad(r.SignatureThresholdOverride) })
            .Where(r => r.Reason is not null)
            .GroupBy(r => r.Reason!, StringComparer.Ordinal)
            .Select(g => new KeptOverride(g.Key, g.Count(), g.Select(r => r.SignatureId).Distinct().ToList()))
            .ToList();
    }

    /// <summary>
    /// The 3.0.0 step's reconciliation of each rule's classification override with the latest
    /// user change, written against rules with a ClassificationId and an override of it.
    /// </summary>
    private static async Task ReconcileClassificationOverridesAsync(BrameRixContext dbContext, IDSRuleService customizingColumnIdsParser, LatestUserValueChanges latestUserChanges, HashSet<long> unreadableRuleIds)
    {
        // Pairs of a rule value property and its user-override property, resolved by
        // reflection from these names; this step handles ClassificationId and its override
        // only, while the helpers shared with the 3.2.0 step work on StringOverrideColumns.
        var valueCustomizingColumnIds = new (string ValueColumn, string OverrideColumn)[]
      {
                (nameof(IDSRule.ClassificationId), nameof(IDSRule.OverridenClassificationId)),
      };

        const int batchSize = 5000;
        // All rule ids are loaded first, then the rules in chunks of 5,000 in id order: 12,001
        // rules give chunks of 5,000, 5,000 and 2,001. This loop sits outside any try, so an
        // exception here reaches the caller instead of returning false.
        var batchIds = await dbContext.IDSRules.OrderBy(r => r.Id).Select(r => r.Id).ToListAsync();
        var unreadableRuleIds = new HashSet<long>();

        foreach (var ids in batchIds.Chunk(batchSize))
        {
            var rules = await dbContext.IDSRules.Where(r => ids.Contains(r.Id)).OrderBy(r => r.Id).ToListAsync();
            var changedRules = new List<IDSRule>();

            foreach (var rule in rules)
            {
                var changedInBatch = false;

                foreach (var (valueColumn, overrideColumn) in valueCustomizingColumnIds)
                {
                    // Properties are looked up by name: a missing property makes the ! access
                    // throw, and a value that is not a string reads as null through as.
                    var userOverride = rule.GetType().GetProperty(overrideColumn)!.GetValue(rule) as string;
                    var ruleValue = rule.GetType().GetProperty(valueColumn)!.GetValue(rule) as string;
                    // The boolean result is ignored; only whether latestUserChange.UserChange
                    // is null decides which branch runs below.
                    latestUserChanges.TryGetById(rule.Id, valueColumn, out var latestUserChange);

                    // A rule with a value that the parser cannot locate for this field is
                    // noted as unreadable and left unchanged; a rule whose value is null skips
                    // the check and is processed.
                    if (ruleValue != null && !customizingColumnIdsParser.TryGetHeaderIdByFieldName(rule, valueColumn, out _))
                    {
                        unreadableRuleIds.Add(rule.Id);
                        continue;
                    }

                    // A person's latest change wins: the override is set to it unless it
                    // already equals it ignoring case, so "ET" and "et" count as equal and
                    // nothing is written; either way, this column is then done.
                    if (latestUserChange.UserChange is not null)
                    {
                        if (!string.Equals(latestUserChange.UserChange, userOverride, StringComparison.OrdinalIgnoreCase))
                        {
                            rule.GetType().GetProperty(overrideColumn)!.SetValue(rule, latestUserChange.UserChange);
                            changedInBatch = true;
                        }

                        continue;
                    }

                    // With no person-made change, an empty override stays empty and a set one
                    // is cleared below, so only overrides backed by user history survive; for
                    // example, override "x" with no history becomes null.
                    if (userOverride == null)
                    {
                        continue;
                    }

                    rule.GetType().GetProperty(overrideColumn)!.SetValue(rule, null);
                    changedInBatch = true;
                }

                // Only rules with at least one change are collected; the list only decides
                // whether the chunk is saved.
                if (changedInBatch)
                {
                    changedRules.Add(rule);
                }
            }

            // Saves once per chunk, and only if a rule in it changed; rules loaded in earlier
            // chunks remain tracked by the context.
            if (changedRules.Count > 0)
            {
                await dbContext.SaveChangesAsync();
            }
        }
    }

    private static async Task BackfillTimestampsWithoutEvidenceAsync(BrameRixContext dbContext, DateTime upgradedAt, ILogger logger)
    {
        // Configuration files and rulesets have no evidence source here, so every row gets
        // upgradedAt for both times.
        var scripts = await dbContext.IdsRuleConfigurationFiles.ToListAsync();
        foreach (var script in scripts)
        {
            script.CreatedAt = upgradedAt;
            script.UpdatedAt = upgradedAt;
        }

        await dbContext.SaveChangesAsync();

        LogTimestampsDated(logger, nameof(Script), scripts.Count, scripts.Count);

        var rulesets = await dbContext.RuleSets.ToListAsync();
        foreach (var rule in rulesets)
        {
            rule.CreatedAt = upgradedAt;
            rule.UpdatedAt = upgradedAt;
        }

        await dbContext.SaveChangesAsync();

        LogTimestampsDated(logger, nameof(Ruleset), rulesets.Count, rulesets.Count);
    }
}
