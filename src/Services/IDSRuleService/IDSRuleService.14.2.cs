/*
 * Reads every IDS rule deployment template from the database together with the clusters, config
 * groups, hosts and instances it targets, and counts the IDS rules that use each template. The
 * templates are sorted by name, mapped to output DTOs carrying that count, and returned in a
 * successful ServiceResponse. Any exception is logged and turned into a BackendError response.
 */
using Microsoft.EntityFrameworkCore;
using BrameRix.Dtos.HostDtos;
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.Extensions.DtoMapping;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using System.Linq.Expressions;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Options;
using Amazon.Runtime;
using Amazon.SecurityToken;
using System.Linq;
using Microsoft.Extensions.Caching.Memory;
using BrameRix.Infrastructure.Extensions.IdsInstanceExtensions;
using Cronos;
using ServerInstanceExtensions = BrameRix.Infrastructure.Extensions.IdsInstanceExtensions.ServerInstanceExtensions;
using OperationCanceledException = System.OperationCanceledException;

namespace BrameRix.Services.IDSRuleService
{
    public partial class IDSRuleService : IIDSRuleService
    {
        /// <summary>
        /// Takes no filter or paging, so the result holds every stored template, and an empty table
        /// gives a successful empty list.
        /// </summary>
        public async Task<ServiceResponse<ICollection<IdsRuleDeploymentTemplateOutputDto>>> GetAvailableIdsRuleDeploymentTemplatesAsync()
        {
            _logger.LogDebug("Running GetAvailableIdsRuleDeploymentTemplatesAsync");
            try
            {
                // The chained ThenInclude calls load each linked host, instance and config group
                // up through its parent config group and cluster. AsSplitQuery sends these
                // collection loads as separate SQL queries rather than one wide join. AsNoTracking
                // fits because the entities are only read and mapped.
                var templates = await _dbcontext.IdsRuleDeploymentTemplates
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

                    .Select(t => new { 
                            Template = t,
                            UsageCount = _dbcontext.IDSRules.LongCount(r => r.DeploymentTemplateId == t.Id)
                        })
                    .OrderBy(t => t.Template.Name)
                    .ToListAsync();

                _logger.LogDebug("Found {Count} deployment policy templates", templates.Count);

                // The count is computed in SQL per template, so a template used by 3 rules gets 3
                // and an unused one gets 0.
                var result = templates.Select(t => t.Template.ToDto(t.UsageCount)).ToList();

                _logger.LogDebug("Exiting GetAvailableIdsRuleDeploymentTemplatesAsync successfully");
                return new ServiceResponse<ICollection<IdsRuleDeploymentTemplateOutputDto>>(true,
                    ResponseStatus.Ok,
                    result);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Error in GetAvailableIdsRuleDeploymentTemplatesAsync: {Msg}", exception.Message);
                _logger.LogDebug(exception.ToString());
                // The caller gets a fixed message; the exception details go only to the logs
                // above.
                return new ServiceResponse<ICollection<IdsRuleDeploymentTemplateOutputDto>>(false,
                    ResponseStatus.BackendError,
                    "Unexpected error encountered while retrieving deployment policy templates.");
            }
        }
    }
}
