/*
 * Declares IDS rule management: importing Suricata and Snort rule files, and changing the status,
 * category, action, priority, target, threshold and deployment settings of selected rules. It also
 * covers reading single rules, pages, stats and change history, and building the rule sets that
 * exports and hosts consume. Most changing calls take a changedBy string beside their input, and
 * every call returns a ServiceResponse wrapper. Deployment templates are listed, read, created,
 * updated and deleted here too.
 */
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Dtos.SettingsDto.ExportsDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Models.QueryBuilder;
using Microsoft.AspNetCore.Http;

namespace BrameRix.Services.IDSRuleService;

public interface IIDSRuleService
{
    /// <summary>
    /// Parse and import Suricata and Snort rules from the given files.
    /// </summary>
    /// <param name="files">The files to parse and import.</param>
    /// <param name="statusForNewRule">The Suricata rule status to be assigned to new rules.</param>
    /// <param name="statusForNewRuleRev">The Suricata rule status to be assigned to the new (modified) rule revision in cases where the rule revision found in the files is new (updated).</param>
    /// <param name="statusForCurrentRuleRev">The Suricata rule status to be assigned to the current (modified) rule revision in cases where the rule revision found in the files is new (updated).</param>
    /// <param name="importOldRuleRev">Whether to import old rule revision as well in cases where the rule revision found in the files is new (updated).</param>
    /// <param name="sourceName">The name of the source to be used for grouping the rules.</param>
    Task<ServiceResponse<ImportRulesFromFileOutputDto>> ImportRulesFromFileAsync(ICollection<IFormFile> files, string statusForNewRule, string statusForNewRuleRev, string statusForCurrentRuleRev, bool importOldRuleRev, string sourceName, DeploymentMode deploymentMode, IdsRuleDeploymentTemplate deploymentTemplate, string changedBy);
    /// <summary>
    /// The new status is passed apart from the selection DTO, so one input type serves every status
    /// value.
    /// </summary>
    Task<ServiceResponse<bool>> SetRuleStatusAsync(IDSRulesActionInputDto input, SignatureStatus newStatus, string changedBy);
    Task<ServiceResponse<bool>> DeleteRuleAsync(IDSRulesActionInputDto input, string changedBy);
    /// <summary>
    /// Takes an age in days instead of a rule selection, and no changedBy, unlike DeleteRuleAsync
    /// above.
    /// </summary>
    Task<ServiceResponse<bool>> DeleteExpiredRulesAsync(int expiredSinceDays);
    Task<ServiceResponse<GetIDSRulesOutputDto>> GetIDSRulesAsync(GetIDSRulesInputDto input);
    /// <summary>
    /// Scopes history to one rule by sid. Every other filter is nullable, and the results are
    /// ordered by orderBy in the given direction and paged by page and pageSize.
    /// </summary>
    Task<ServiceResponse<IdsRuleChangesHistoryOutputDto>> GetIDSRuleChangesHistoryAsync(long sid, RuleChangeType? ruleChangeType, RuleChangedItem? ruleChangedItem, string? createdBy, DateTime? createdAtFrom, DateTime? createdAtTo, string orderBy, bool descendingOrder, int page, int pageSize);
    /// <summary>
    /// Returns (Id, EntityKey) tuples rather than rule DTOs. limitRulesCount and
    /// transformationSettings shape the set, while the count call below takes the same filter pair
    /// without them.
    /// </summary>
    Task<ServiceResponse<ICollection<(long Id, string EntityKey)>>> GetTransformedIDSRulesForExportsAsync(bool useCustomFiltrationSettings, QueryBuilderRulesGroup customFiltrationSettings, bool limitRulesCount, AppSettings transformationSettings);
    Task<ServiceResponse<ExportItemsCountAndLastUpdateDto>> GetIDSRulesForExportsCountAndLastUpdateAsync(bool useCustomFiltrationSettings, QueryBuilderRulesGroup customFiltrationSettings);
    Task<ServiceResponse<GetIDSRulesStatsOutputDto>> GetIDSRulesStatsAsync();
    /// <summary>
    /// Adding a category takes no changedBy, while deleting one does.
    /// </summary>
    Task<ServiceResponse<bool>> AddNewCategoryAsync(CategoryInputDto input);
    Task<ServiceResponse<bool>> DeleteCategoryAsync(CategoryInputDto input, string changedBy);
    Task<ServiceResponse<bool>> MoveIDSRulesToCategoryAsync(MoveIDSRulesToCategoryInputDto input, string changedBy);
    Task<ServiceResponse<bool>> RemoveIDSRulesFromCategoryAsync(IDSRulesActionInputDto input, string changedBy);
    Task<ServiceResponse<bool>> ChangeIDSRulesActionAsync(ChangeIDSRulesActionInputDto input, string changedBy);
    Task<ServiceResponse<bool>> ChangeIDSRulesPriorityAsync(ChangeIdsRulesPriorityInputDto input, string changedBy);
    Task<ServiceResponse<bool>> ChangeIDSRulesTargetAsync(ChangeIdsRulesTargetInputDto input, string changedBy);
    Task<ServiceResponse<bool>> ChangeIDSRulesThresholdAsync(ChangeIdsRulesThresholdInputDto input, string changedBy);
    Task<ServiceResponse<bool>> ChangeIdsRulesDeploymentSettingsAsync(ChangeIdsRulesDeploymentSettingsInputDto input, string changedBy);
    Task<ServiceResponse<IDSRuleOutputDto>> GetIDSRuleAsync(long ruleId);
    Task<ServiceResponse<bool>> UpdateIDSRuleAsync(long ruleId, UpdateIDSRuleInputDto input, string changedBy);
    Task<ServiceResponse<IDSRuleOutputDto>> AddNewIDSRuleAsync(NewIDSRuleInputDto input, string changedBy);

    /// <summary>
    /// Builds the rule payload for one host instance. requesterUpdatedAt may be null but
    /// buildBeganAt is required. The AWS flag and the defined rule variable names ask for output
    /// that AWS Network Firewall accepts, and cacheEntryNameSuffix sets the cache entry name.
    /// </summary>
    Task<ServiceResponse<GeneratedPayload>> GetEnabledAndTransformedIDSRulesAsync(AppSettings appSettings, string cacheEntryNameSuffix, bool awsNetworkFirewallCompatible, ICollection<string> definedAwsRuleVariables, HostServiceInstance instance, DateTime? requesterUpdatedAt, DateTime buildBeganAt);

    /// <summary>
    /// Lists the predefined IDS rule deployment templates.
    /// </summary>
    Task<ServiceResponse<ICollection<IdsRuleDeploymentTemplateOutputDto>>> GetAvailableIdsRuleDeploymentTemplatesAsync();

    /// <summary>
    /// Gets a single IDS rule deployment template by id.
    /// </summary>
    Task<ServiceResponse<IdsRuleDeploymentTemplateOutputDto>> GetIdsRuleDeploymentTemplateAsync(long templateId);

    /// <summary>
    /// Creates a custom IDS rule deployment template.
    /// </summary>
    Task<ServiceResponse<IdsRuleDeploymentTemplateOutputDto>> CreateIdsRuleDeploymentTemplateAsync(CreateIdsRuleDeploymentTemplateInputDto input, string createdBy);

    /// <summary>
    /// Updates a custom IDS rule deployment template.
    /// </summary>
    Task<ServiceResponse<IdsRuleDeploymentTemplateOutputDto>> UpdateIdsRuleDeploymentTemplateAsync(long templateId, UpdateIdsRuleDeploymentTemplateInputDto input, string updatedBy);

    /// <summary>
    /// Deletes a custom IDS rule deployment template.
    /// </summary>
    Task<ServiceResponse<bool>> DeleteIdsRuleDeploymentTemplateAsync(long templateId, string deletedBy);
}
