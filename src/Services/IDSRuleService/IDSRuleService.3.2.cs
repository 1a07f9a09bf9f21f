/*
 * Changes the deployment settings of IDS rules and creates deployment templates. The constructor
 * stores the injected dependencies, which the rest of the class shares.
 * ChangeIdsRulesDeploymentSettingsAsync resolves the target template when the mode is Custom, then
 * gets candidate rules from GetIdsRulesSearchQuery. It updates those rules in pages of IDs and
 * records one RuleChange per changed rule, using the two GetDeploymentSettingsAsString overloads
 * for the old and new text. CreateIdsRuleDeploymentTemplateAsync saves a new template, hands its
 * relationships to UpdateDeploymentTemplateRelationshipsAsync, then reloads it with its full
 * hierarchy. Both public methods catch every exception and return a BackendError response instead
 * of throwing.
 */
using BrameRix.Data;
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Infrastructure.Extensions.DtoMapping;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.Interfaces;
using Microsoft.EntityFrameworkCore;
using BrameRix.Helpers;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;


namespace BrameRix.Services.IDSRuleService;

public partial class IDSRuleService : IIDSRuleService
{
    public IDSRuleService(BrameRixContext dbcontext, IMemoryCache memoryCache, ILicenseService licenseService, IOptions<AppConfig> options, IDateTimeProvider dateTimeProvider, IResourceManager resourceManager, ILogger<IDSRuleService> logger)
    {
        _dbcontext = dbcontext;
        _cache = memoryCache;
        _licenseService = licenseService;
        // Options are read once here, so later configuration changes are not seen by this
        // instance.
        _appConfig = options.Value;
        _dateTimeProvider = dateTimeProvider;
        _logger = logger;
        // Only resourceManager is null-checked; the other dependencies are stored as given.
        _resourceManager = resourceManager ?? throw new ArgumentNullException(nameof(resourceManager));

        _logger.LogTraceIfDebugBuild("IDSRuleService initialized with Global ResourceManager (CPU: {CpuLimit}, I/O: {IoLimit}, DB: {DbLimit})",
            _resourceManager.CpuIntensiveOperationsSemaphore.CurrentCount + 1,
            _resourceManager.IoIntensiveOperationsSemaphore.CurrentCount + 1,
            _resourceManager.DatabaseOperationsSemaphore.CurrentCount + 1);
    }

    public async Task<ServiceResponse<bool>> ChangeIdsRulesDeploymentSettingsAsync(ChangeIdsRulesDeploymentSettingsInputDto input, string changedBy)
    {
        try
        {
            _logger.LogDebug("Running ChangeIdsRulesDeploymentSettingsAsync with ApplyActionOnAllSearchResults: {OnAllResults}, DeploymentMode: {DeploymentMode}, TemplateId: {TemplateId}", input.ApplyActionOnAllSearchResults, input.DeploymentMode, input.DeploymentTemplate?.Id);
            
            IdsRuleDeploymentTemplate? dbDeploymentTemplate = null;
            // templateId is null for any mode other than Custom, so switching to Default unlinks
            // the template.
            var templateId = input.DeploymentMode == DeploymentMode.Custom ? input.DeploymentTemplate?.Id : null;

            // For Custom mode, validate and fetch template once
            if (input.DeploymentMode == DeploymentMode.Custom)
            {
                if (!templateId.HasValue)
                {
                    _logger.LogDebug("DeploymentTemplate ID is required when DeploymentMode is Custom");
                    return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, "Please select a deployment template.");
                }

                // FindAsync returns an already tracked instance if the context has one, otherwise
                // it queries by key. The result stays tracked and is later assigned to each rule's
                // navigation property.
                dbDeploymentTemplate = await _dbcontext.IdsRuleDeploymentTemplates
                    .FindAsync(templateId);

                if (dbDeploymentTemplate == null)
                {
                    _logger.LogWarning("Deployment template with ID {TemplateId} was not found", templateId);
                    return new ServiceResponse<bool>(false, ResponseStatus.NotFound, $"Deployment template with ID {templateId} was not found");
                }
            }

            // The returned data is an unexecuted query, so the filter and projection below are
            // translated into the same database query. A failed search is passed back with its own
            // status and description.
            var searchQueryResult = await GetIdsRulesSearchQuery(
                applyReadOnlyFilter: true,
                applysearchOnAllAllowedRules: input.ApplyActionOnAllSearchResults,
                searchParameters: input.SearchParameters,
                rules: input.Rules,
                deployedOrUndeployedRulesOnll: false);

            if (!searchQueryResult.Success)
            {
                return new ServiceResponse<bool>(
                    searchQueryResult.Success,
                    searchQueryResult.StatusCode,
                    searchQueryResult.Description);
            }

            // Keeps only rules whose settings would actually change. For example, with target
            // Custom and template 5, a rule already on Custom with template 5 is dropped, while
            // rules on Custom with template 3 or on Default are kept. With target Default, only
            // rules not already on Default are kept.
            var searchQuery = searchQueryResult.Data.Where(r =>
                r.DeploymentMode != input.DeploymentMode ||
                (input.DeploymentMode == DeploymentMode.Custom &&
                 r.DeploymentTemplateId != templateId));

            // Get all rule IDs that need to be processed
            var ruleIdsToProcess = await searchQuery
                .Select(r => r.Id)
                .ToListAsync();

            // One timestamp and one correlation ID are shared by every rule update and RuleChange
            // row written by this call, so the whole batch can be grouped.
            const int pageSize = 1000;
            var now = _dateTimeProvider.UtcNow;
            var correlationId = UuidExtensions.Uuid7.Guid();
            var pageIndex = 0;

            // Process in batches by ID
            while (true)
            {
                // Pages are cut from the in-memory ID list. With 2,500 IDs, page indexes 0, 1 and
                // 2 yield 1000, 1000 and 500 IDs. Index 3 yields none and ends the loop.
                var ruleIdsBatch = ruleIdsToProcess
                    .Skip(pageIndex * pageSize)
                    .Take(pageSize)
                    .ToList();

                if (ruleIdsBatch.Count == 0)
                {
                    break;
                }

                // The Contains call becomes an IN filter on the batch of IDs. The current template
                // is included so that the old-value text can show its name.
                var rules = await _dbcontext.IDSRules
                    .Where(r => ruleIdsBatch.Contains(r.Id))
                    .Include(r => r.DeploymentTemplate)
                    .ToListAsync();

                _logger.LogDebug("Working on Page #{PageNumber} with {RulesCount} rules", pageIndex + 1, rules.Count);

                foreach (var rule in rules)
                {
                    var updated = false;

                    // Check if anything changed at all
                    if (rule.DeploymentMode == input.DeploymentMode &&
                        rule.DeploymentTemplateId == templateId)
                    {
                        continue;
                    }

                    // Cache the previous value BEFORE modifications
                    var oldDeploymentSettings = GetDeploymentSettingsAsString(rule);

                    // Update DeploymentMode if it changed
                    if (rule.DeploymentMode != input.DeploymentMode)
                    {
                        rule.DeploymentMode = input.DeploymentMode;
                        _dbcontext.Entry(rule).Property(r => r.DeploymentMode).IsModified = true;
                        rule.UpdatedAt = now;
                        _dbcontext.Entry(rule).Property(r => r.UpdatedAt).IsModified = true;
                        updated = true;
                    }

                    // Update DeploymentTemplateId if it changed
                    if (rule.DeploymentTemplateId != templateId || input.DeploymentMode == DeploymentMode.Default)
                    { 
                        rule.DeploymentTemplateId = templateId;
                        _dbcontext.Entry(rule).Property(r => r.DeploymentTemplateId).IsModified = true;
                        // The navigation property is set together with the foreign key so the
                        // tracked graph matches. It is null when the target is Default.
                        rule.DeploymentTemplate = dbDeploymentTemplate;
                        rule.UpdatedAt = now;
                        _dbcontext.Entry(rule).Property(r => r.UpdatedAt).IsModified = true;
                        updated = true;
                    }
                    
                    // Setting the state to Modified marks every property of the entity as
                    // modified, not just the flagged ones. This happens for each rule that reaches
                    // this line.
                    _dbcontext.Entry(rule).State = EntityState.Modified;
                    
                    if (updated)
                    {
                        // The new value is built from the input and the fetched template rather
                        // than from the rule. The old value comes from the rule's state before the
                        // change.
                        var change = new RuleChange
                        {
                            SignatureId = rule.SignatureId,
                            ChangesCorrelationId = correlationId,
                            SignatureRev = rule.SignatureRev,
                            ChangeType = RuleChangeType.RuleRevisionUpdated,
                            ChangedItem = RuleChangedItem.DeploymentSettings,
                            OldValue = oldDeploymentSettings,
                            NewValue = GetDeploymentSettingsAsString(input.DeploymentMode, dbDeploymentTemplate),
                            CreatedBy = changedBy,
                            CreatedAt = now
                        };
                        await _dbcontext.RuleChanges.AddAsync(change);
                    }
                }
                
                _logger.LogDebug("Saving Changes...");
                // A single save per page persists both that page's rule updates and its RuleChange
                // rows.
                await _dbcontext.SaveChangesAsync();
                pageIndex++;
            }

            _logger.LogDebug("Exiting ChangeIdsRulesDeploymentSettingsAsync successfully");
            return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in ChangeIdsRulesDeploymentSettingsAsync: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString());
            return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "Unexpected error encountered while changing rules deployment settings");
        }
    }

    /// <summary>
    /// Builds the text from the rule's loaded navigation property. If it is null, the text reads
    /// "Unknown DeploymentTemplate". A mode other than Custom or Default maps to "Unknown
    /// Deployment Settings".
    /// </summary>
    private static string GetDeploymentSettingsAsString(IDSRule rule)
    {
        if (rule.DeploymentMode == DeploymentMode.Custom)
        {
            var templateName = rule.DeploymentTemplate?.Name ?? "Unknown DeploymentTemplate";
            return $"Custom DeploymentTemplate: {templateName}";
        }

        return rule.DeploymentMode switch
        {
            DeploymentMode.Default => "Default Deployment",
            _ => "Unknown Deployment Settings",
        };
    }

    /// <summary>
    /// Unlike the rule-based overload, this treats every non-Custom mode as Default.
    /// </summary>
    private static string GetDeploymentSettingsAsString(DeploymentMode deploymentMode, IdsRuleDeploymentTemplate? template)
    {
        if (deploymentMode == DeploymentMode.Custom)
        {
            var templateName = template?.Name ?? "Unknown DeploymentTemplate";
            return $"Custom DeploymentTemplate: {templateName}";
        }

        return "Default Deployment";
    }

    public async Task<ServiceResponse<IdsRuleDeploymentTemplateOutputDto>> CreateIdsRuleDeploymentTemplateAsync(CreateIdsRuleDeploymentTemplateInputDto input, string createdBy)
    {
        try
        {
            _logger.LogDebug("Running CreateIdsRuleDeploymentTemplateAsync with Name: {Name}", input.Name);

            // Check if a template with the same name already exists
            var existingTemplate = await _dbcontext.IdsRuleDeploymentTemplates
                .AsNoTracking()
                .FirstOrDefaultAsync(t => t.Name == input.Name);

            if (existingTemplate != null)
            {
                _logger.LogDebug("Template with name '{Name}' already exists", input.Name);
                return new ServiceResponse<IdsRuleDeploymentTemplateOutputDto>(
                    false,
                    ResponseStatus.BadRequest,
                    $"A deployment template with the name '{input.Name}' already exists. Please choose a different name.");
            }

            // Get the current UTC time from the DateTimeProvider
            var now = _dateTimeProvider.UtcNow;

            // Create the new deployment template
            var newTemplate = new IdsRuleDeploymentTemplate
            {
                Name = input.Name,
                Description = input.Description,
                NewClusterPolicy = input.NewClusterPolicy,
                NewResourcePolicy = input.NewResourcePolicy,
                CreatedBy = createdBy,
                CreatedAt = now, // Use provider
                UpdatedAt = now  // Use provider
            };

            await _dbcontext.IdsRuleDeploymentTemplates.AddAsync(newTemplate);
            await _dbcontext.SaveChangesAsync(); // Save template first to get ID

            _logger.LogDebug("Successfully created deployment policy template with ID: {Id} and Name: {Name}", newTemplate.Id, newTemplate.Name);

            // --- Handle Optional Hierarchical Relationships ---
            // Update relationships based on provided DTOs
            var relationshipUpdateResult = await UpdateDeploymentTemplateRelationshipsAsync(
                newTemplate,
                input.ClusterRelationships,
                input.ConfGroupRelationships,
                input.HostRelationships,
                input.InstanceRelationships);

            // On this path the template itself stays saved, yet the caller receives a failure
            // response without the created template.
            if (!relationshipUpdateResult.Success)
            {
                // If relationship update fails, log and return the error.
                // The template already exists, but relationships failed.
                // The user can try updating relationships separately later.
                _logger.LogError("Failed to update relationships for template ID: {Id}. Error: {Error}", newTemplate.Id, relationshipUpdateResult.Description);
                return new ServiceResponse<IdsRuleDeploymentTemplateOutputDto>(false, relationshipUpdateResult.StatusCode, relationshipUpdateResult.Description);
            }

            // Save the changes made by UpdateDeploymentTemplateRelationshipsAsync if any of the DTO inputs weren't null
            if (input.ClusterRelationships != null || input.ConfGroupRelationships != null || input.HostRelationships != null || input.InstanceRelationships != null)
            {
                await _dbcontext.SaveChangesAsync();
                _logger.LogDebug("Successfully saved relationships for template ID: {Id}", newTemplate.Id);
            }


            // Fetch the complete template with relationships for mapping
            var completeTemplate = await _dbcontext.IdsRuleDeploymentTemplates
                .AsNoTracking()
                .Include(t => t.Clusters).ThenInclude(pc => pc.Cluster)
                .Include(t => t.ConfGroups).ThenInclude(pg => pg.ConfGroup).ThenInclude(cg => cg.Cluster) // Include cluster for display
                .Include(t => t.Hosts).ThenInclude(ph => ph.Host).ThenInclude(h => h.ConfGroup).ThenInclude(cg => cg.Cluster) // Include conf group and cluster
                .Include(t => t.Instances).ThenInclude(pi => pi.Instance).ThenInclude(i => i.Host).ThenInclude(h => h.ConfGroup).ThenInclude(cg => cg.Cluster) // Include host, group, cluster
                .FirstOrDefaultAsync(t => t.Id == newTemplate.Id);

            _logger.LogDebug("Successfully completed CreateIdsRuleDeploymentTemplateAsync for template ID: {Id}", newTemplate.Id);
            // The reload is expected to find the template, since it was saved earlier in this
            // method.
            return new ServiceResponse<IdsRuleDeploymentTemplateOutputDto>(true, ResponseStatus.Ok, completeTemplate!.ToDto(0));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in CreateIdsRuleDeploymentTemplateAsync: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString());
            return new ServiceResponse<IdsRuleDeploymentTemplateOutputDto>(false, ResponseStatus.BackendError, "Unexpected error encountered while creating deployment policy template.");
        }
    }

}
