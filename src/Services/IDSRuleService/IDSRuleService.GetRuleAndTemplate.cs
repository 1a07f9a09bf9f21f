/*
 * Validates the variables in an intrusion-detection rule's network section and loads rules and
 * deployment templates, all as one part of a partial service class. Each public method returns a
 * ServiceResponse rather than throwing: success with data, NotFound for a missing id, or
 * BackendError after logging any exception. Reads go through the shared `_dbcontext` with no
 * change tracking, so returned data reflects the database at query time and nothing here is saved.
 * The template loader runs two queries in sequence, first the template with its targets and then a
 * count of rules that point at it.
 */
using Cronos;
using BrameRix.Data;
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Infrastructure.Extensions.DtoMapping;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using Microsoft.EntityFrameworkCore;
using System.Collections.Frozen;
using System.Buffers;
using System.Buffers.Text;
using System.Text.RegularExpressions;


namespace BrameRix.Services.IDSRuleService
{
    public partial class IDSRuleService : IIDSRuleService
    {
        /// <summary>
        /// Runs synchronously despite the async signature. It succeeds with no data when every
        /// distinct `$` variable in the section appears in `definedVariables`. Otherwise it returns
        /// NotFound, with the missing names both in the message and as data. An empty section
        /// yields no matches, so it succeeds.
        /// </summary>
        private async Task<ServiceResponse<ICollection<string>>> IsRuleVariablesDefinedInList(string ruleNetworkSection, ICollection<string> definedVariables)
        {
            try
            {
                // Captures `$` followed by any run of characters other than whitespace, commas or
                // brackets. For example, `[$HOME_NET,!$EXTERNAL_NET] any` yields `$HOME_NET` and
                // `$EXTERNAL_NET`; the `!` before the second variable falls outside the match.
                MatchCollection variableMatches = Regex.Matches(ruleNetworkSection, @"(\$[^\s,\[\]]+)");
                // Strips every `$` so names compare without the prefix, and removes duplicates so
                // the count check below works on distinct names.
                var extractedVariables = variableMatches.Select(v => v.Value.Replace("$", "")).ToList().Distinct().ToList();
                // Membership uses the passed collection's own Contains, so the exact matching
                // rules depend on that collection.
                var variablesFoundInDefinedList = extractedVariables.Where(x => definedVariables.Contains(x)).ToList().Distinct().ToList();
                var variablesNotFoundinDefinedList = extractedVariables.Where(x => !variablesFoundInDefinedList.Contains(x)).ToList().Distinct().ToList();
                // The found list is a distinct subset of the extracted list, so the counts differ
                // exactly when a name is missing. For example, with extracted {HOME_NET, FOO} and
                // only HOME_NET defined, the counts are 1 and 2, and the method returns NotFound
                // with data ["FOO"].
                if (variablesFoundInDefinedList.Count != extractedVariables.Count)
                {
                    return new ServiceResponse<ICollection<string>>(success: false, statusCode: ResponseStatus.NotFound, errorSummary: $"The following rule variables where not found in defined rules variables list {string.Join(",", variablesNotFoundinDefinedList)}.", data: variablesNotFoundinDefinedList);

                }
                return new ServiceResponse<ICollection<string>>(true, ResponseStatus.Ok);
            }
            catch (Exception ex)
            {
                // Any exception, including one from a null network section passed to
                // Regex.Matches, becomes a BackendError with a generic message.
                _logger.LogError(ex, "Error in IsRuleVariablesDefinedInList: {Msg}", ex.Message);
                _logger.LogDebug(ex.ToString());
                return new ServiceResponse<ICollection<string>>(false, ResponseStatus.BackendError, $"Unexpected error encountered while extracting rule variables.");
            }
        }
        public async Task<ServiceResponse<IDSRuleOutputDto>> GetIDSRuleAsync(long ruleId)
        {
            try
            {
                _logger.LogDebug("Running GetIDSRuleAsync with ruleId: {Id}.", ruleId);
                // Each repeated Include of DeploymentTemplate starts a new path so its ThenInclude
                // can reach a different target collection. EF Core merges these paths into one
                // loaded graph.
                var rule = await _dbcontext.IDSRules
                    .AsNoTracking()
                    .Where(r => r.Id == ruleId)
                    .Include(r => r.Category)
                    .Include(r => r.RuleAttributes)
                    .Include(r => r.RuleSources)
                    .Include(r => r.DeploymentTemplate)
                        .ThenInclude(dt => dt.Clusters)
                        .ThenInclude(c => c.Cluster)
                    .Include(r => r.DeploymentTemplate)
                        .ThenInclude(dt => dt.ConfGroups)
                        .ThenInclude(cg => cg.ConfGroup)
                    .Include(r => r.DeploymentTemplate)
                        .ThenInclude(dt => dt.Hosts)
                        .ThenInclude(h => h.Host)
                    .Include(r => r.DeploymentTemplate)
                        .ThenInclude(dt => dt.Instances)
                        .ThenInclude(i => i.Instance)
                    .FirstOrDefaultAsync();
                // An unknown id is reported as NotFound, not as an exception.
                if (rule == null)
                {
                    _logger.LogWarning("Rule with Id: {Id} not found", ruleId);
                    return new ServiceResponse<IDSRuleOutputDto>(false, ResponseStatus.NotFound, $"Rule with Id: {ruleId} not found");
                }
                _logger.LogDebug("Rule found with SID: {SID} ,Msg: {Msg}", rule.SignatureId, rule.SignatureMessage);
                _logger.LogDebug("Exiting GetIDSRuleAsync successfully");
                // ToDto maps the loaded entity, including its category, attributes, sources and
                // template targets.
                return new ServiceResponse<IDSRuleOutputDto>(true, ResponseStatus.Ok, rule.ToDto());
            }
            catch (Exception ex)
            {
                // Any failure during the query or the mapping ends here as a BackendError.
                _logger.LogError("Error in GetIDSRuleAsync: {Msg}", ex.Message);
                _logger.LogDebug(ex.ToString());
                return new ServiceResponse<IDSRuleOutputDto>(false, ResponseStatus.BackendError, $"Unexpected error encountered while retrieving IDS Rule.");
            }
        }

        /// <summary>
        /// Loads one template with its clusters, configuration groups, hosts and instances, plus
        /// the number of rules linked to it.
        /// </summary>
        public async Task<ServiceResponse<IdsRuleDeploymentTemplateOutputDto>> GetIdsRuleDeploymentTemplateAsync(long templateId)
        {
            try
            {
                _logger.LogDebug("Running GetIdsRuleDeploymentTemplateAsync with ID: {Id}", templateId);
                var template = await _dbcontext.IdsRuleDeploymentTemplates
                        .AsNoTracking()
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
                        .Where(t => t.Id == templateId)
                        .FirstOrDefaultAsync();
                if (template == null)
                {
                    _logger.LogDebug("Template with ID {Id} not found", templateId);
                    return new ServiceResponse<IdsRuleDeploymentTemplateOutputDto>(false, ResponseStatus.NotFound, $"Deployment policy template with ID {templateId} was not found.");
                }
                _logger.LogDebug("Successfully retrieved deployment policy template with ID: {Id} and Name: {Name}", template.Id, template.Name);
                // Counts rules whose DeploymentTemplateId equals this template's id, in a second
                // query after the template is found. The result is zero when no rule uses the
                // template.
                var linkedToRuleCount = await _dbcontext.IDSRules.AsNoTracking()
                       .Include(r => r.DeploymentTemplate)
                       .CountAsync(r => r.DeploymentTemplateId == template.Id);
                var linkedToRules = linkedToRuleCount;
                _logger.LogDebug("Template with ID {Id} is used by {Count} rules", templateId, linkedToRules);
                // The rule count is passed into ToDto alongside the template.
                return new ServiceResponse<IdsRuleDeploymentTemplateOutputDto>(true, ResponseStatus.Ok, template.ToDto(linkedToRules));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in GetIdsRuleDeploymentTemplateAsync: {Msg}", ex.Message);
                _logger.LogDebug(ex.ToString());
                return new ServiceResponse<IdsRuleDeploymentTemplateOutputDto>(false, ResponseStatus.BackendError, $"Unexpected error encountered while retrieving deployment policy template.");
            }
        }
    }
}
