/*
 * Declares IDS rule management: file import, listing and stats, changes to status, category,
 * action and deployment settings, single-rule editing and history, category add and delete,
 * deployment template CRUD, and producing rule text for hosts and exports. Rule-changing members
 * take a changedBy string, while category add and delete do not. Template members take createdBy,
 * updatedBy or deletedBy instead. Every member returns ServiceResponse, and GetFinalRulesString is
 * the only synchronous member.
 */
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Models.QueryBuilder;
using Microsoft.AspNetCore.Http;

namespace BrameRix.Services.IDSRuleService;

public interface IIDSRuleService
{
	/// <summary>
	/// Accepts several uploaded files at once. It takes three separate status strings, named for a
	/// new rule, a new rule revision and the current revision, plus a flag for importing old
	/// revisions, a source name, and a deployment mode and template.
	/// </summary>
	Task<ServiceResponse<ImportRulesFromFileOutputDto>> ImportRulesFromFileAsync(
		ICollection<IFormFile> files, string statusForNewRule, string statusForNewRuleRev,
		string statusForCurrentRuleRev, bool importOldRuleRev, string sourceName,
		DeploymentMode deploymentMode, IdsRuleDeploymentTemplate deploymentTemplate,
		string changedBy);

	Task<ServiceResponse<bool>> SetRuleStatusAsync(IDSRulesActionInputDto input,
		SignatureStatus newStatus, string changedBy);

	Task<ServiceResponse<bool>> DeleteRuleAsync(IDSRulesActionInputDto input,
		string changedBy);

	Task<ServiceResponse<GetIDSRulesOutputDto>> GetIDSRulesAsync(GetIDSRulesInputDto input);

	/// <summary>
	/// Every filter and orderBy is nullable, while sid, descendingOrder, page and pageSize are
	/// required.
	/// </summary>
	Task<ServiceResponse<IdsRuleChangesHistoryOutputDto>> GetIDSRuleChangesHistoryAsync(long sid,
		RuleChangeType?
			ruleChangeType,
		RuleChangedItem?
			ruleChangedItem,
		string? createdBy,
		DateTime?
			createdAtFrom,
		DateTime? createdAtTo,
		string?
			orderBy,
		bool descendingOrder,
		int page, int pageSize);


	/// <summary>
	/// useCustomFiltrationSettings is a plain flag beside a nullable QueryBuilderRulesGroup.
	/// IIndicatorService.GetIndicatorsForExportsAsync uses the same parameter shape.
	/// </summary>
	Task<ServiceResponse<ICollection<IDSRule>>> GetIDSRulesForExportsAsync(
		bool useCustomFiltrationSettings,
		QueryBuilderRulesGroup? CustomFiltrationSettings,
		bool limitRulesCount);

	Task<ServiceResponse<GetIDSRulesStatsOutputDto>> GetIDSRulesStatsAsync();

	Task<ServiceResponse<bool>> AddNewCategoryAsync(CategoryInputDto input);

	Task<ServiceResponse<bool>> DeleteCategoryAsync(CategoryInputDto input);

	Task<ServiceResponse<bool>> ChangeIDSRulesCategoryAsync(
		ChangeIDSRulesCategoryInputDto input, string changedBy);

	Task<ServiceResponse<bool>> ChangeIDSRulesActionAsync(ChangeIDSRulesActionInputDto input,
		string changedBy);

	Task<ServiceResponse<bool>> ChangeIdsRulesDeploymentSettingsAsync(
		ChangeIdsRulesDeploymentSettingsInputDto input, string changedBy);

	Task<ServiceResponse<IDSRuleOutputDto>> GetIDSRuleAsync(long ruleId);

	Task<ServiceResponse<bool>> UpdateIDSRuleAsync(long ruleId, UpdateIDSRuleInputDto input,
		string changedBy);

	Task<ServiceResponse<IDSRuleOutputDto>> AddNewIDSRuleAsync(NewIDSRuleInputDto input,
		string changedBy);

	/// <summary>
	/// Takes a host service instance and a cache entry name suffix and returns the rules as one
	/// string. The AWS compatibility flag and the defined rule variables mirror the parameters of
	/// GetFinalRulesString.
	/// </summary>
	Task<ServiceResponse<string>> GetEnabledAndTransformedIDSRulesAsync(
		AppSettings appSettings,
		string cacheEntryNameSuffix, bool awsNetworkFirewallCompatible,
		ICollection<string> definedAwsRuleVariables, HostServiceInstance instance);

	/// <summary>
	/// Returns two collections of (ruleId, ruleStr) tuples, named EnabledRulesStrTuplesList and
	/// MatchedEnabledRulesStrTuplesList, for the rules list passed in.
	/// </summary>
	ServiceResponse<(ICollection<(long ruleId, string ruleStr)> EnabledRulesStrTuplesList,
		ICollection<(long ruleId, string ruleStr)> MatchedEnabledRulesStrTuplesList)>
		GetFinalRulesString(
			ICollection<IDSRule> rulesList,
			AppSettings appSettings, bool awsNetworkFirewallCompatible,
			ICollection<string> definedAwsRuleVariables);

	Task<ServiceResponse<ICollection<IdsRuleDeploymentTemplateOutputDto>>>
		GetAvailableIdsRuleDeploymentTemplatesAsync();

	Task<ServiceResponse<IdsRuleDeploymentTemplateOutputDto>> GetIdsRuleDeploymentTemplateAsync(
		long templateId);

	Task<ServiceResponse<IdsRuleDeploymentTemplateOutputDto>> CreateIdsRuleDeploymentTemplateAsync(
		CreateIdsRuleDeploymentTemplateInputDto input, string createdBy);

	Task<ServiceResponse<IdsRuleDeploymentTemplateOutputDto>> UpdateIdsRuleDeploymentTemplateAsync(
		long templateId,
		UpdateIdsRuleDeploymentTemplateInputDto input, string updatedBy);

	/// <summary>
	/// Delete also takes the acting user, so create, update and delete of templates each carry one.
	/// </summary>
	Task<ServiceResponse<bool>> DeleteIdsRuleDeploymentTemplateAsync(long templateId, string deletedBy);

}
