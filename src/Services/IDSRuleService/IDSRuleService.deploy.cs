/*
 * Lists every deployment template, ordered by name, with its targets and the number of IDS rules
 * that reference it. One no-tracking split query includes the clusters, configuration groups,
 * hosts and instances, each with its chain of parents up to the cluster. It projects each template
 * together with a correlated rule count. The results are then mapped in memory to output DTOs.
 */
using BrameRix.Data;
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Infrastructure.Extensions.DtoMapping;
using BrameRix.Infrastructure.ResponseHandler;
using Microsoft.EntityFrameworkCore;

namespace BrameRix.Services.IDSRuleService;

public partial class IDSRuleService
{
    /// <summary>
    /// Retrieves all existing Deployment Templates.
    /// </summary>
    public async Task<ServiceResponse<ICollection<IdsRuleDeploymentTemplateOutputDto>>>
        GetAvailableIdsRuleDeploymentTemplatesAsync()
    {
        _logger.LogDebug("Running GetAvailableIdsRuleDeploymentTemplatesAsync");
        try
        {
            /*
             * We will combine query the Templates Table & IDSRules table to give the usage count
             */
            var usageCounts = await _dbcontext.IdsRuleDeploymentTemplates
                .AsNoTracking()
                .AsSplitQuery()
                .Include(p => p.Clusters)
                .ThenInclude(pc => pc.Cluster)
                .Include(p => p.ConfGroups)
                .ThenInclude(pg => pg.ConfGroup)
                .ThenInclude(cg => cg.Cluster)
                .Include(p => p.Hosts)
                .ThenInclude(ph => ph.Host)
                .ThenInclude(h => h.ConfGroup)
                .ThenInclude(cg => cg.Cluster)
                .Include(p => p.Instances)
                .ThenInclude(pi => pi.Instance)
                .ThenInclude(i => i.Host)
                .ThenInclude(h => h.ConfGroup)
                .ThenInclude(cg => cg.Cluster)
                .Select(t => new
                {
                    Template = t,
                    UsageCount = _dbcontext.IDSRules.Where(r => r.DeploymentTemplateId == (long?)t.Id).LongCount()
                })
                .OrderBy(t => t.Template.Name)
                .ToListAsync();

            _logger.LogDebug("Found {Count} deployment policy templates", usageCounts.Count);

            // Mapping runs after ToListAsync, so ToDto works in memory on the loaded entities.
            var mappedTemplates = usageCounts
                .Select(t => t.Template.ToDto((long?)t.UsageCount))
                .ToList();

            _logger.LogDebug("Exiting GetAvailableIdsRuleDeploymentTemplatesAsync successfully");
            return new ServiceResponse<ICollection<IdsRuleDeploymentTemplateOutputDto>>(
                success: true,
                statusCode: ResponseStatus.Ok,
                data: mappedTemplates);
        }
        catch (Exception ex)
        {
            // Any failure becomes a BackendError with a fixed message, and the details are logged.
            _logger.LogError(ex, "Error in GetAvailableIdsRuleDeploymentTemplatesAsync: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString());
            return new ServiceResponse<ICollection<IdsRuleDeploymentTemplateOutputDto>>(
                success: false,
                statusCode: ResponseStatus.BackendError,
                errorSummary: "Unexpected error encountered while retrieving deployment policy templates.");
        }
    }
}
