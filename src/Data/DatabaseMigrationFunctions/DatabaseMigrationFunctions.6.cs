/*
 * Supports a data migration in two separate ways: finding a deployment-template ID for a deploy
 * target and cluster list, and loading the newest user-set value for each rule and value kind. The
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

    public static async System.Threading.Tasks.Task<LatestUserValueChanges>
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
}
