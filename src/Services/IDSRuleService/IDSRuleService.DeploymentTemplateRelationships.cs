/*
 * Replaces a deployment template's links to clusters, configuration groups, hosts and service
 * instances, one kind at a time in that fixed order. It uses the service class's shared database
 * context and logger. For each kind given as a non-null collection, it loads the template's
 * current links and marks them for removal, then checks every referenced ID against that
 * resource's table, and then queues new link rows. Nothing is saved here: removals and additions
 * are only tracked in the context, so they reach the database only when a caller saves changes.
 * The result comes back as a ServiceResponse with status Ok, BadRequest or BackendError.
 */
using BrameRix.Data;
using BrameRix.Dtos;
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Infrastructure;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using System.Security.Cryptography;
using System;



namespace BrameRix.Services.IDSRuleService

{
    public partial class IDSRuleService : IIDSRuleService
    {

        // --- update-only helper (لایه Service) ---------------------
        private async Task<ServiceResponse<bool>> UpdateDeploymentTemplateRelationshipsAsync(
            IdsRuleDeploymentTemplate template,
            ICollection<BaseDeploymentRelationshipDto>? clusterRelationships,
            ICollection<BaseDeploymentRelationshipDto>? confGroupRelationships,
            ICollection<BaseDeploymentRelationshipDto>? hostRelationships,
            ICollection<BaseDeploymentRelationshipDto>? instanceRelationships)
        {
            // A null collection leaves that kind of link untouched. An empty collection still
            // removes every existing link of that kind and adds none, because the ID check then
            // compares 0 with 0 and passes.
            try
            {
                // ---------- Cluster ----------
                if (clusterRelationships != null)
                {
                    _logger.LogDebug("Updating cluster relationships for template ID: {TemplateId}", template.Id);

                    // حذف روابط موجود
                    var existingClusterRelationships = await _dbcontext.Set<DeploymentTemplateClusterRelationship>().Where(r => r.TemplateId == template.Id).ToListAsync();

                    // RemoveRange only marks the loaded rows as deleted in the change tracker; the
                    // guard just skips the call when the template has no cluster links.
                    if (existingClusterRelationships.Any())
                    {
                        _dbcontext.RemoveRange(existingClusterRelationships);
                    }
                    // بررسی وجود کلاسترها در دیتابیس
                    var clusterIds = clusterRelationships.Select(r => r.ResourceId).Distinct().ToList();
                    // Contains over the local ID list becomes one IN query that reads back only
                    // the Id column, so the resulting count is how many of the requested clusters
                    // exist.
                    var existingClusters = await _dbcontext.Clusters
                        .Where(c => clusterIds.Contains(c.Id))
                        .Select(c => c.Id)
                        .ToListAsync();
                    
                    // The requested IDs were made distinct and database Ids are unique, so equal
                    // counts mean every requested cluster exists. For example, requested [1, 2, 5]
                    // with found [1, 5] compares 3 with 2 and fails.
                    if (existingClusters.Count != clusterIds.Count)
                    {
                        // Except yields the requested IDs absent from the found list, [2] in the
                        // example above, in request order.
                        var missingClusters = clusterIds.Except(existingClusters).ToList();
                        _logger.LogWarning("Cluster IDs not found: {MissingIds}", string.Join(", ", missingClusters));
                        // Returning here leaves the removals marked above tracked in the context;
                        // this method neither saves nor reverts them.
                        return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, 
                            $"The following cluster IDs were not found: {string.Join(", ", missingClusters)}. Please verify that all clusters exist.");
                    }

                    // افزودن روابط جدید
                    var newClusterRelationships = clusterRelationships
                .Select(r => new DeploymentTemplateClusterRelationship
                {
                    TemplateId = template.Id,
                    ClusterId = r.ResourceId,
                    RelationshipType = r.RelationshipType
                })
                        .ToList();
                    // The new rows are built from the full request list, not the distinct IDs. So
                    // [3, 3, 7] passes the check (2 distinct, 2 found) but queues three rows, two
                    // with ClusterId 3. RelationshipType is copied as given.
                    await _dbcontext.Set<DeploymentTemplateClusterRelationship>().AddRangeAsync(newClusterRelationships);
                    // The logged count is the number of rows queued in the context, not rows
                    // written.
                    _logger.LogDebug("Added {Count} cluster relationships", newClusterRelationships.Count);
                }

                // ---------- ConfGroup ----------
                if (confGroupRelationships != null)
                {
                    // Same remove, check, then add steps as the cluster section, against
                    // ConfGroups and the configuration group link set.
                    _logger.LogDebug("Updating configuration group relationships for template ID: {TemplateId}", template.Id);

                    // حذف روابط موجود
                    var existingConfGroupRelationships = await _dbcontext.Set<DeploymentTemplateConfGroupRelationship>().Where(r => r.TemplateId == template.Id).ToListAsync();

                    if (existingConfGroupRelationships.Any())
                    {
                        // Marks the deletions only; they sit in the tracker next to any cluster
                        // changes queued above.
                        _dbcontext.RemoveRange(existingConfGroupRelationships);

                    }
                    // بررسی وجود گروه‌های پیکربندی در دیتابیس
                    var confGroupIds = confGroupRelationships.Select(r => r.ResourceId).Distinct().ToList();
                    var existingConfGroups = await _dbcontext.ConfGroups
                .Where(cg => confGroupIds.Contains(cg.Id))
                .Select(cg => cg.Id)
                .ToListAsync();
                    
                    // The same distinct-count comparison as for clusters; a single unknown
                    // configuration group ID fails the whole call.
                    if (existingConfGroups.Count != confGroupIds.Count)
                    {
                        var missingConfGroups = confGroupIds.Except(existingConfGroups).ToList();
                        _logger.LogWarning("Configuration group IDs not found: {MissingIds}", string.Join(", ", missingConfGroups));
                        // When this fails, the cluster section's removals and queued rows, if any,
                        // are still tracked alongside this section's removals.
                        return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, 
                            $"The following configuration group IDs were not found: {string.Join(", ", missingConfGroups)}. Please verify that all configuration groups exist.");
                    }

                    // افزودن روابط جدید
                    var newConfGroupRelationships = confGroupRelationships
                .Select(r => new DeploymentTemplateConfGroupRelationship
                {
                    TemplateId = template.Id,
                    ConfGroupId = r.ResourceId,
                    RelationshipType = r.RelationshipType
                })
                        .ToList();
                    // Repeated configuration group IDs each produce their own queued row here.
                    await _dbcontext.Set<DeploymentTemplateConfGroupRelationship>().AddRangeAsync(newConfGroupRelationships);
                    _logger.LogDebug("Added {Count} configuration group relationships", newConfGroupRelationships.Count);
                }

                // ---------- Host ----------
                if (hostRelationships != null)
                {
                    // Host links follow the same pattern, checked against the Hosts table.
                    _logger.LogDebug("Updating host relationships for template ID: {TemplateId}", template.Id);

                    // حذف روابط موجود
                    var existingHostRelationships = await _dbcontext.Set<DeploymentTemplateHostRelationship>().Where(r => r.TemplateId == template.Id).ToListAsync();

                    if (existingHostRelationships.Any())
                    {
                        _dbcontext.RemoveRange(existingHostRelationships);
                    }
                    // بررسی وجود هاست‌ها در دیتابیس
                    var hostIds = hostRelationships.Select(r => r.ResourceId).Distinct().ToList();
                    var existingHosts = await _dbcontext.Hosts
                .Where(h => hostIds.Contains(h.Id))
                .Select(h => h.Id)
                .ToListAsync();
                    
                    // The counts differ only when some requested host ID has no row in Hosts.
                    if (existingHosts.Count != hostIds.Count)
                    {
                        var missingHosts = hostIds.Except(existingHosts).ToList();
                        _logger.LogWarning("Host IDs not found: {MissingIds}", string.Join(", ", missingHosts));
                        // Returning here means the instance links are never examined, even when
                        // instanceRelationships was given.
                        return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, 
                            $"The following host IDs were not found: {string.Join(", ", missingHosts)}. Please verify that all hosts exist.");
                    }

                    // افزودن روابط جدید
                    var newHostRelationships = hostRelationships
                .Select(r => new DeploymentTemplateHostRelationship
                {
                    TemplateId = template.Id,
                    HostId = r.ResourceId,
                    RelationshipType = r.RelationshipType
                })
                .ToList();
                    // Queued host rows keep the request order and copy RelationshipType unchanged.
                    await _dbcontext.Set<DeploymentTemplateHostRelationship>().AddRangeAsync(newHostRelationships);
                    _logger.LogDebug("Added {Count} host relationships", newHostRelationships.Count);
                }

                // ---------- Instance ----------
                if (instanceRelationships != null)
                {
                    // Instance links are the last kind processed, so a failure here comes after
                    // all three earlier sections have already tracked their changes.
                    _logger.LogDebug("Updating instance relationships for template ID: {TemplateId}", template.Id);

                    // حذف روابط موجود
                    var existingInstanceRelationships = await _dbcontext.Set<DeploymentTemplateInstanceRelationship>().Where(r => r.TemplateId == template.Id).ToListAsync();

                    if (existingInstanceRelationships.Any())
                    {
                        _dbcontext.RemoveRange(existingInstanceRelationships);
                        
                    }
                    // بررسی وجود instanceها در دیتابیس
                    var instanceIds = instanceRelationships.Select(r => r.ResourceId).Distinct().ToList();
                    // Instance IDs are checked against the HostServiceInstances table.
                    var existingInstances = await _dbcontext.HostServiceInstances
                .Where(i => instanceIds.Contains(i.Id))
                .Select(i => i.Id)
                .ToListAsync();
                    
                    if (existingInstances.Count != instanceIds.Count)
                    {
                        var missingInstances = instanceIds.Except(existingInstances).ToList();
                        _logger.LogWarning("Instance IDs not found: {MissingIds}", string.Join(", ", missingInstances));
                        // The message lists every missing instance ID, comma separated, and not
                        // only the first one.
                        return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, 
                            $"The following instance IDs were not found: {string.Join(", ", missingInstances)}. Please verify that all instances exist.");
                    }

                    // افزودن روابط جدید
                    var newInstanceRelationships = instanceRelationships
                .Select(r => new DeploymentTemplateInstanceRelationship
                {
                    TemplateId = template.Id,
                    InstanceId = r.ResourceId,
                    RelationshipType = r.RelationshipType
                })
                        .ToList();
                    await _dbcontext.Set<DeploymentTemplateInstanceRelationship>().AddRangeAsync(newInstanceRelationships);
                    _logger.LogDebug("Added {Count} instance relationships", newInstanceRelationships.Count);
                }

                // Ok with true is also returned when all four collections are null and nothing was
                // changed.
                return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
            }
            catch (Exception ex)
            {
                // Any exception thrown by the queries or tracking calls above ends up here, and
                // changes tracked before the throw stay in the context unchanged.
                _logger.LogError(ex, "Error updating deployment template relationships: {Msg}", ex.Message);
                // The exception message goes back to the caller in the response text as well as
                // into the log.
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError,
                    $"Unexpected error encountered while updating deployment template relationships: {ex.Message}");
            }
        }
    }
}
