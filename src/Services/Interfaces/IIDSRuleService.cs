/*
 * Operations on IDS rules: importing from uploaded files, changing status, category, action or
 * deployment settings, editing, adding and deleting rules, querying with paging and change
 * history, stats, category management, and producing rule text for export or deployment. Methods
 * that change rules take a changedBy string.
 */
namespace BrameRix.Services.Interfaces
{
	using System;
	using System.Collections.Generic;
	using System.Threading.Tasks;
	using BrameRix.Dtos.IDSRuleDtos;
	using BrameRix.Helpers;
	using BrameRix.Infrastructure.ResponseHandler;
	using BrameRix.Models;
	using BrameRix.Models.QueryBuilder;
	using Microsoft.AspNetCore.Http;

	public interface IIDSRuleService
	{
		/// <summary>
		/// Takes the same status strings, import-old-revisions flag and deployment target with
		/// clusters that UpdateFeedInputDto carries, plus the uploaded files, a source name and
		/// changedBy.
		/// </summary>
		Task<ServiceResponse<ImportRulesFromFileOutputDto>> ImportRulesFromFileAsync(ICollection<IFormFile> files, string statusForNewRule, string statusForNewRuleRev, string statusForCurrentRuleRev, bool importOldRuleRev, string sourceName, WhereToDeploy whereToDeploy, ICollection<Cluster> clusters, string changedBy);

		Task<ServiceResponse<bool>> SetRuleStatusAsync(IDSRulesActionInputDto input, SignatureStatus newStatus, string changedBy);

		Task<ServiceResponse<bool>> DeleteRuleAsync(IDSRulesActionInputDto input, string changedBy);

		Task<ServiceResponse<GetIDSRulesOutputDto>> GetIDSRulesAsync(GetIDSRulesInputDto input);

		/// <summary>
		/// Filters are optional through nullable types and strings; results are ordered by orderBy,
		/// descending when asked, and paged by page and pageSize.
		/// </summary>
		Task<ServiceResponse<IdsRuleChangesHistoryOutputDto>> GetIDSRuleChangesHistoryAsync(long sid, RuleChangeType? ruleChangeType, RuleChangedItem? ruleChangedItem, string createdBy, DateTime? createdAtFrom, DateTime? createdAtTo, string orderBy, bool descendingOrder, int page, int pageSize);

		Task<ServiceResponse<ICollection<IDSRule>>> GetIDSRulesForExportsAsync(bool useCustomFiltrationSettings, QueryBuilderRulesGroup CustomFiltrationSettings, bool limitRulesCount);

		Task<ServiceResponse<GetIDSRulesStatsOutputDto>> GetIDSRulesStatsAsync();

		Task<ServiceResponse<bool>> AddNewCategoryAsync(CategoryInputDto input);

		Task<ServiceResponse<bool>> DeleteCategoryAsync(CategoryInputDto input);

		Task<ServiceResponse<bool>> ChangeIDSRulesCategoryAsync(ChangeIDSRulesCategoryInputDto input, string changedBy);

		Task<ServiceResponse<bool>> ChangeIDSRulesActionAsync(ChangeIDSRulesActionInputDto input, string changedBy);

		Task<ServiceResponse<bool>> ChangeIdsRulesDeploymentSettingsAsync(ChangeIdsRulesDeploymentSettingsInputDto input, string changedBy);

		Task<ServiceResponse<IDSRuleOutputDto>> GetIDSRuleAsync(long ruleId);

		Task<ServiceResponse<bool>> UpdateIDSRuleAsync(long ruleId, UpdateIDSRuleInputDto input, string changedBy);

		Task<ServiceResponse<IDSRuleOutputDto>> AddNewIDSRuleAsync(NewIDSRuleInputDto input, string changedBy);

		/// <summary>
		/// Produces the enabled rules as one string for the given cluster; the cache entry suffix,
		/// the AWS compatibility flag and the defined AWS rule variables shape the result.
		/// </summary>
		Task<ServiceResponse<string>> GetEnabledAndTransformedIDSRulesAsync(AppSettings appSettings, string cacheEntryNameSuffix, bool awsNetworkFirewallCompatible, ICollection<string> definedAwsRuleVariables, Cluster HostCluster);

		/// <summary>
		/// Returns two collections of (long, string) pairs built from the given rules, under the
		/// same app settings and AWS options as the method above.
		/// </summary>
		Task<ServiceResponse<(ICollection<(long, string)>, ICollection<(long, string)>)>> GetFinalRulesStringAsync(ICollection<IDSRule> rulesList, AppSettings appSettings, bool awsNetworkFirewallCompatible, ICollection<string> definedAwsRuleVariables);
	}
}
