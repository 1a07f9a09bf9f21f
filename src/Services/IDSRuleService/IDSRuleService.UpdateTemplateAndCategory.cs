/*
 * Updates an intrusion-detection deployment policy template and bulk-reassigns rule categories,
 * all through the shared database context. The template update loads the tracked entity first and
 * refuses a rename that collides with another template. It then copies over only the supplied,
 * differing fields and delegates link changes to the relationship helper. It saves only when
 * something changed and returns an untracked reload with the rule count. The category update
 * selects the rules, either from a search or from the supplied rules, records a Category change for
 * each rule whose category changes and then sets their category in one bulk update.
 */
using BrameRix.Data;
using BrameRix.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Infrastructure.Extensions.DtoMapping;
using BrameRix.Dtos.IDSRuleDtos;
using System.ComponentModel.DataAnnotations;
using System.IO.Compression;
using System.Diagnostics;
using BrameRix.Services.Interfaces;
using Microsoft.Extensions.Caching.Memory;
using BrameRix.Infrastructure.GeneratedFileCaching;
using Microsoft.Extensions.Logging;
using Cronos;
using Microsoft.Extensions.Options;
using Amazon;
using Amazon.NetworkFirewall;
using Amazon.NetworkFirewall.Model;
using Amazon.Runtime;
using System.Text.Json;
using Amazon.SecurityToken.Model;
using System.Collections.Concurrent;

namespace BrameRix.Services.IDSRuleService
{
    public partial class IDSRuleService : IIDSRuleService
    {
        /// <summary>
        /// Updates an existing deployment policy template's name, description, new-cluster and
        /// new-resource policies and its cluster/group/host/instance relationships.
        /// </summary>
        /// <param name="templateId">The id of the template to update</param>
        /// <param name="input">The fields to change; null fields are left as they are</param>
        /// <param name="updatedBy"></param>
        /// <returns>A <see cref="ServiceResponse{TValue}"/> holding the updated template and its rule count</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "This method is a bug trap designed to wrap up all exceptions and reformat them into ResponseType responses.")]
        public async Task<ServiceResponse<IdsRuleDeploymentTemplateOutputDto>> UpdateIdsRuleDeploymentTemplateAsync(long templateId, UpdateIdsRuleDeploymentTemplateInputDto input, string updatedBy)
        {
            try
            {
                _logger.LogDebug("Running UpdateIdsRuleDeploymentTemplateAsync with ID: {Id}", templateId);

                // The template is loaded with tracking so that the field assignments below are
                // picked up by the later SaveChangesAsync.
                var existingTemplate = await _dbcontext.IdsRuleDeploymentTemplates
                    .FirstOrDefaultAsync(t => t.Id == templateId, default);
                if (existingTemplate == null)
                {
                    _logger.LogDebug("DeploymentTemplate with ID {Id} not found", templateId);
                    return new(false, ResponseStatus.NotFound, $"Deployment policy template with ID {templateId} was not found.");
                }

                // The uniqueness query runs only for a real rename. A null, empty or whitespace
                // name, or one equal to the current name, skips it. For example, renaming template
                // 7 from "Web" to "Db" fails when template 9 is already named "Db".
                if (!string.IsNullOrWhiteSpace(input.Name) && input.Name != existingTemplate.Name)
                {
                    var templateWithSameName = await _dbcontext.IdsRuleDeploymentTemplates.AsNoTracking()
                        .FirstOrDefaultAsync(t => t.Name == input.Name && t.Id != templateId, default);
                    if (templateWithSameName != null)
                    {
                        _logger.LogDebug("Another template with name '{Name}' already exists", input.Name);
                        return new(false, ResponseStatus.BadRequest, $"A deployment policy template with the name '{input.Name}' already exists. Please choose a different name.");
                    }
                }

                // hasChanges gates both the UpdatedAt stamp and the save, so an input with no
                // differing fields writes nothing.
                bool hasChanges = false;
                if (!string.IsNullOrWhiteSpace(input.Name) && input.Name != existingTemplate.Name)
                {
                    existingTemplate.Name = input.Name;
                    hasChanges = true;
                }

                // An empty string is a real value here and replaces the description. Only null
                // leaves the description unchanged, unlike the name.
                if (input.Description != null && input.Description != existingTemplate.Description)
                {
                    existingTemplate.Description = input.Description;
                    hasChanges = true;
                }

                // The nullable policies are applied only when a value is present and it differs
                // from the stored one.
                if (input.NewClusterPolicy.HasValue && input.NewClusterPolicy.Value != existingTemplate.NewClusterPolicy)
                {
                    existingTemplate.NewClusterPolicy = input.NewClusterPolicy.Value;
                    hasChanges = true;
                }

                if (input.NewResourcePolicy.HasValue && input.NewResourcePolicy.Value != existingTemplate.NewResourcePolicy)
                {
                    existingTemplate.NewResourcePolicy = input.NewResourcePolicy.Value;
                    hasChanges = true;
                }

                // The helper receives the tracked template and all four lists, null or not. Its
                // failure status and message are passed straight back before anything is saved.
                var relationshipsResult = await UpdateDeploymentTemplateRelationshipsAsync(existingTemplate,
                    input.ClusterRelationships, input.ConfGroupRelationships, input.HostRelationships, input.InstanceRelationships);
                if (!relationshipsResult.Success)
                {
                    _logger.LogError("Failed to update relationships for template ID: {Id}. Error: {Error}", templateId, relationshipsResult.ErrorSummary);
                    return new(false, relationshipsResult.StatusCode, relationshipsResult.ErrorSummary);
                }

                // Any supplied relationship list counts as a change, even one matching the current
                // links, so UpdatedAt is stamped whenever a list is sent.
                if (input.ClusterRelationships != null || input.ConfGroupRelationships != null
                    || input.HostRelationships != null || input.InstanceRelationships != null)
                {
                    hasChanges = true;
                }

                if (hasChanges)
                {
                    // UpdatedAt comes from the injected clock provider rather than DateTime, and
                    // one SaveChangesAsync commits the field and relationship changes together.
                    existingTemplate.UpdatedAt = _dateTimeProvider.UtcNow;
                    await _dbcontext.SaveChangesAsync(default);
                    _logger.LogDebug("Successfully updated deployment policy template with ID: {Id}", templateId);
                }
                else
                {
                    _logger.LogDebug("No changes detected for deployment policy template with ID: {Id}", templateId);
                }

                // The template is re-read untracked with every link chain loaded. Confgroups,
                // hosts and instances each pull their parents up to the cluster, so the DTO can
                // show the full path of each linked item.
                var updatedTemplate = await _dbcontext.IdsRuleDeploymentTemplates.AsNoTracking()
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
                    .FirstOrDefaultAsync(t => t.Id == templateId, default);

                // The rule count is a separate COUNT query on rules pointing at this template,
                // rather than a loaded collection.
                int ruleCount = await _dbcontext.IDSRules.AsNoTracking()
                    .CountAsync(r => r.DeploymentTemplateId == templateId, default);

                // The count is passed as a nullable long. For example, a template with 12 rules
                // returns its DTO with a rule count of 12.
                return new(true, ResponseStatus.Ok, updatedTemplate.ToDto((long?)ruleCount));
            }
            catch (Exception ex)
            {
                // Every exception is logged with its message and then with full detail at debug
                // level. The caller only receives a generic BackendError.
                _logger.LogError(ex, "Error in UpdateIdsRuleDeploymentTemplateAsync: {Msg}", ex.Message);
                _logger.LogDebug("{ExceptionToString}", ex.ToString());

                return new(false, ResponseStatus.BackendError, "Unexpected error encountered while updating deployment policy template.");
            }
        }

        /// <summary>
        /// Applies a category change to the listed <see cref="IDSRuleInputDto"/>s, or to every rule
        /// of a search when <paramref name="applyActionOnAllSearchResults"/> is set.
        /// </summary>
        /// <param name="applyActionOnAllSearchResults">True if a search will be performed and for each rule in the searchParameters, the action in rulesToUpdate will be applied</param>
        /// <param name="searchParameters">The search parameters for searching applied to MySql data, this method will search for entries to perform the rule action on and apply them instead of the <see cref="IDSRuleInputDto"/>s listed.</param>
        /// <param name="rules">The <see cref="IDSRuleInputDto"/>s to be updated</param>
        /// <param name="category">The <see cref="Category"/> the rules will be changed to</param>
        /// <param name="changedBy"></param>
        /// <returns>A <see cref="ServiceResponse{TValue}"/> indicating success or failure and any response value or message</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "This method is a bug trap designed to wrap up all exceptions and reformat them into ResponseType responses.")]
        private async Task<ServiceResponse<bool>> UpdateSelectedRulesCategoryAsync(bool applyActionOnAllSearchResults, GetIDSRulesInputDto searchParameters, ICollection<IDSRuleInputDto> rules, Category category, string changedBy)
        {
            _logger.LogDebug("Running UpdateSelectedRulesCategoryAsync");
            Stopwatch updatePageStopwatch = new Stopwatch();
            Stopwatch itemStopwatch = new Stopwatch();
            // Elapsed time is measured from before any database work, so the logged duration
            // covers the whole batch.
            updatePageStopwatch.Start();

            try
            {
                _logger.LogDebug("ApplyActionOnAllSearchResults is {applyActionOnAllSearchResults}", applyActionOnAllSearchResults);
                _logger.LogDebug("searchParameters not provided? {searchParameters}", searchParameters is null);
                // The rules come from the search when the flag is set, otherwise from the given
                // rules; a missing selection is answered with BadRequest.
                var searchResponse = await GetIdsRulesSearchQuery(false, applyActionOnAllSearchResults, searchParameters, rules, false, false, false, false);
                if (!searchResponse.Success)
                {
                    return new(searchResponse.Success, searchResponse.StatusCode, searchResponse.ErrorSummary);
                }

                // A null category takes the rules out of their category.
                long? newCategoryId = category?.Id;
                string? newCategoryName = category?.Name;
                var changingRules = searchResponse.Data.Where(r => r.CategoryId != newCategoryId);

                // A change record naming the old and new category is written for every rule whose
                // category changes, all under one correlation id, before the rules are updated.
                var correlationId = Guid.CreateVersion7();
                var now = _dateTimeProvider.UtcNow;
                List<RuleChange> ruleChanges = await changingRules.Select(r => new RuleChange
                {
                    SignatureId = r.SignatureId,
                    ChangesCorrelationId = correlationId,
                    SignatureRev = r.SignatureRev,
                    ChangeType = RuleChangeType.RuleRevisionUpdated,
                    ChangedItem = RuleChangedItem.Category,
                    OldValue = r.Category == null ? null : r.Category.Name,
                    NewValue = newCategoryName,
                    CreatedBy = changedBy,
                    CreatedAt = now
                }).ToListAsync();

                await InsertHistoryThenUpdateRulesAsync(ruleChanges, updatedAt => changingRules.ExecuteUpdateAsync(s => s
                    .SetProperty(r => r.CategoryId, newCategoryId)
                    .SetProperty(r => r.UpdatedAt, updatedAt)));

                _logger.LogInformation("Updated a batch of {Count} rules (assigned a new category) in {Seconds} seconds.", ruleChanges.Count, updatePageStopwatch.Elapsed.TotalSeconds);

                return new(true, ResponseStatus.Ok, true);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Exception encountered in UpdateSelectedRulesCategoryAsync");
                _logger.LogDebug("{ExceptionToString}", ex.ToString());

                return new(false, ResponseStatus.BackendError, $"Unexpected exception encountered, see logs for details");
            }
            finally
            {
                // The finally block stops both stopwatches on success and on failure alike.
                updatePageStopwatch.Stop();
                itemStopwatch.Stop();
            }
        }
    }
}
