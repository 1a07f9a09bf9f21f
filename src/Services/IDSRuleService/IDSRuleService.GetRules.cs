/*
 * Serves detection rules from the database in three ways: a filtered, paged search with category
 * and tag lists, a query over either the search results or a chosen set of rule ids, and an export
 * selection that is counted or compiled. BuildIDSRulesSearchQuery supplies the filtered query for
 * search and bulk actions, and SelectIDSRulesForExportAsync supplies the export selection that
 * both export methods start from. All methods share the class's database context and logger.
 * Failures are caught and returned as a ServiceResponse with a status, never thrown to the caller.
 */
using BrameRix.Data;
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Dtos.SettingsDto.ExportsDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.Extensions.DtoMapping;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Models.QueryBuilder;
using BrameRix.Services.SettingsService;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace BrameRix.Services.IDSRuleService
{
    /// <summary>
    /// Service class for the IDSRule entity
    /// </summary>
    public partial class IDSRuleService : IIDSRuleService
    {
        /// <summary>
        /// Runs five queries on the untracked context: the count of matching rules, the count of
        /// all rules, the category list, the tag list and finally the requested page. Any exception
        /// returns BackendError with a generic message.
        /// </summary>
        public async Task<ServiceResponse<GetIDSRulesOutputDto>> GetIDSRulesAsync(GetIDSRulesInputDto input)
        {
            try
            {
                _logger.LogDebug("Running GetIDSRulesAsync with Search: {Search} , StatusFilter: {StatusFilter} ," +
                "CategoryFilter: {CategoryFilter} , TagsFilter: {TagsFilter}, PageSize: {PageSize} ,PageNumber: {PageNumber}" +
                " ,OrderBy: {OrderBy} ,DescendingOrder: {DescendingOrder}",
                string.Join(",", input.Search), string.Join(",", input.StatusFilter), string.Join(",", input.CategoryFilter),
                string.Join(",", input.TagsFilter),
                input.PageSize, input.PageNumber, input.OrderBy, input.DescendingOrder);
                IQueryable<IDSRule> idsRulesSearchQuery = BuildIDSRulesSearchQuery(trackEntities: false, input);
                // Counting before Skip/Take makes SearchResultIDSRulesCount cover every matching
                // rule, not just the current page.
                int searchResultRulesCount = await idsRulesSearchQuery.CountAsync();
                int allRulesCount = await _dbcontext.IDSRules.AsNoTracking().CountAsync();
                _logger.LogDebug("Got {Count} IDS Rules in search results of {AllRulesCount} BrameRix has in total.",
                searchResultRulesCount, allRulesCount);
                // PageNumber is 1-based. With PageSize 25 and PageNumber 3 this skips 50 and takes
                // 25, giving matches 51 to 75. The query stays deferred until it is executed
                // further down.
                idsRulesSearchQuery = idsRulesSearchQuery.Skip(input.PageSize * (input.PageNumber - 1)).Take(input.PageSize);

                // Each category carries its parent's id and the number of rules linked to it,
                // computed by the database through the projection.
                List<CategoryOutputDto> categories = await _dbcontext.Categories.AsNoTracking().AsSplitQuery()
                .Include(cat => cat.ParentCategory)
                .Include(cat => cat.IDSRules)
                .Select(cat => new CategoryOutputDto
                {
                    Id = cat.Id,
                    ParentCategoryId = cat.ParentCategory.Id,
                    Name = cat.Name,
                    Description = cat.Description,
                    RulesCount = cat.IDSRules.Count
                }).ToListAsync();

                // Only action, protocol, class type and user-added attributes become tags.
                // Distinct over the projected Name, Value and Type collapses rows that share all
                // three.
                List<RuleTagDto> tags = await _dbcontext.RuleAttributes.AsNoTracking().Where(ra => ra.Type == RuleAttributeType.RuleAction ||
                ra.Type == RuleAttributeType.RuleProtocol || ra.Type == RuleAttributeType.RuleClassType || ra.Type == RuleAttributeType.UserAdded)
                .Select(ra => new RuleTagDto
                {
                    Name = ra.Name,
                    Value = ra.Value,
                    Type = ra.Type
                }).Distinct().ToListAsync();

                // The paged query is executed only here, after the category and tag lists are
                // loaded.
                List<IDSRule> searchResultRules = await idsRulesSearchQuery.ToListAsync();

                _logger.LogDebug("Exiting GetIDSRulesAsync successfully");
                return new ServiceResponse<GetIDSRulesOutputDto>(true, ResponseStatus.Ok, new GetIDSRulesOutputDto
                {
                    IDSRules = searchResultRules.ToDto(),
                    PageNumber = input.PageNumber,
                    PageSize = input.PageSize,
                    Search = input.Search,
                    OrderBy = input.OrderBy,
                    DescendingOrder = input.DescendingOrder,
                    SearchResultIDSRulesCount = searchResultRulesCount,
                    TotalIDSRulesCount = allRulesCount,
                    Categories = categories,
                    Tags = tags
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in GetIDSRulesAsync: {Msg}", ex.Message);
                _logger.LogDebug(ex.ToString());

                return new ServiceResponse<GetIDSRulesOutputDto>(false, ResponseStatus.BackendError,
                     "Unexpected error encountered while retrieving IDS Rules.");
            }

        }

        /// <summary>
        /// Both statistics come from the same export selection, which is run twice: once for
        /// LongCountAsync and once for the newest UpdatedAt.
        /// </summary>
        public async Task<ServiceResponse<ExportItemsCountAndLastUpdateDto>> GetIDSRulesForExportsCountAndLastUpdateAsync(
            bool useCustomFiltrationSettings, QueryBuilderRulesGroup customFiltrationSettings)
        {
            try
            {
                IQueryable<IDSRule> selectedRules = await SelectIDSRulesForExportAsync(useCustomFiltrationSettings, customFiltrationSettings);
                long itemsCount = await selectedRules.LongCountAsync();
                DateTime? lastUpdate = await selectedRules.MaxAsync(r => r.UpdatedAt);

                return new ServiceResponse<ExportItemsCountAndLastUpdateDto>(true, ResponseStatus.Ok, new ExportItemsCountAndLastUpdateDto(itemsCount, lastUpdate));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in GetIDSRulesForExportsCountAndLastUpdateAsync: {Msg}", ex.Message);
                // Unlike the search method, this error response includes the exception message.
                return new ServiceResponse<ExportItemsCountAndLastUpdateDto>(false, ResponseStatus.BackendError,
                "Unexpected error encountered while counting the rules of an export, message: " + ex.Message + ".");
            }
        }

        /// <summary>
        /// Returns a query without running it. When applyActionOnAllSearchResults is set, the query
        /// holds everything matching searchParameters. Otherwise it holds only the rules whose ids
        /// are in rules. If the input for the chosen mode is null or empty, it returns BadRequest.
        /// The include flags decide which related data is loaded once the caller executes the
        /// query.
        /// </summary>
        internal async Task<ServiceResponse<IQueryable<IDSRule>>>GetIdsRulesSearchQuery(
            bool trackEntities, bool applyActionOnAllSearchResults, GetIDSRulesInputDto? searchParameters,
            ICollection<IDSRuleInputDto>? rules, bool includeCategories = true, bool includeRuleAttributes = true,
            bool includeRuleSources = true, bool includeRuleDeploymentTemplate = true)
        {

            IQueryable<IDSRule> idsRulesQuery;

            if (applyActionOnAllSearchResults)
            {
                if (searchParameters == null)
                {
                    _logger.LogDebug("No search parameters were provided.");
                    return new ServiceResponse<IQueryable<IDSRule>>(false, ResponseStatus.BadRequest, "No search parameters were provided.");
                }

                _logger.LogDebug("getting all search results");
                // The tracking and include flags are passed through, so both branches load the
                // same related data.
                idsRulesQuery = BuildIDSRulesSearchQuery(trackEntities, searchParameters,
                includeCategories, includeRuleAttributes, includeRuleSources, includeRuleDeploymentTemplate);
            }

            else
            {
                if (rules == null || rules.Count == 0)
                {
                    _logger.LogDebug("No Rules were provided.");
                    return new ServiceResponse<IQueryable<IDSRule>>(false, ResponseStatus.BadRequest, "No Rules were provided.");
                }
                _logger.LogDebug("getting selected rules");
                // Only the Id of each input DTO is used. Contains becomes an SQL IN list, so
                // duplicate ids do no harm, and ids with no matching rule are simply left out of
                // the result.
                List<long> idsOfIdsRulesToApplyActionOn = [.. rules.Select(r => r.Id)];
                idsRulesQuery = _dbcontext.IDSRules.Where(i => idsOfIdsRulesToApplyActionOn.Contains(i.Id));
                // When trackEntities is true, the loaded rules are tracked so that a caller can
                // change them and save through the same context.
                if (!trackEntities)
                {
                    idsRulesQuery = idsRulesQuery.AsNoTracking();
                }
                // Each Include is added only when its flag is set, which keeps read-only callers
                // from joining data they don't need.
                if (includeCategories)
                {
                    idsRulesQuery = idsRulesQuery.Include(r => r.Category);
                }

                if (includeRuleAttributes)
                {
                    idsRulesQuery = idsRulesQuery.Include(r => r.RuleAttributes);
                }
                if (includeRuleSources)
                {
                    idsRulesQuery = idsRulesQuery.Include(r => r.RuleSources);
                }

                if (includeRuleDeploymentTemplate)
                {
                    idsRulesQuery = idsRulesQuery.Include(r => r.DeploymentTemplate);
                }

            }
            return new ServiceResponse<IQueryable<IDSRule>>(true, ResponseStatus.Ok, idsRulesQuery);
        }

        /// <summary>
        /// Compiles the export selection into (SID, rule text) pairs. The matching ids are loaded
        /// first, then TransformRulesInChunksAsync loads and transforms the rules chunk by chunk,
        /// adding each result through the compiledRules.Add callback. Rules it cannot transform are
        /// logged and left out. They do not fail the export.
        /// </summary>
        public async Task<ServiceResponse<ICollection<(long Id, string EntityKey)>>>
        GetTransformedIDSRulesForExportsAsync(bool useCustomFiltrationSettings,
        QueryBuilderRulesGroup customFiltrationSettings, bool limitRulesCount, AppSettings transformationSettings)

        {
            try
            {
                _logger.LogDebug("Running GetTransformedIDSRulesForExportsAsync with useCustomFiltrationSettings: {UseCustomFiltrationSettings} , limitRulesCount: {Count}",
                useCustomFiltrationSettings, limitRulesCount);

                IQueryable<IDSRule> selectedRules = await SelectIDSRulesForExportAsync(useCustomFiltrationSettings, customFiltrationSettings);

                // Ordering by SID, then revision, then Id gives a fixed, repeatable order, so
                // repeated exports list rules the same way.
                IQueryable<long> selectedRulesIds = selectedRules.OrderBy(r => r.SignatureId).ThenBy(r => r.SignatureRev).ThenBy(r => r.Id).Select(r => r.Id);

                // Take follows the ordering, so the limit keeps the 10 rules with the lowest SID,
                // revision and Id.
                if (limitRulesCount) selectedRulesIds = selectedRulesIds.Take(10);

                List<long> selectedRulesIdsList = await selectedRulesIds.ToListAsync();

                _logger.LogDebug("{Count} IDS rule ids were retrieved, compiling the export in chunks",
                selectedRulesIdsList.Count);

                // Capacity is set to the number of ids. Each skipped rule leaves the list one
                // entry shorter: with 100 ids and 3 skipped, the response holds 97 pairs.
                List<(long sid, string ruleSource)> compiledRules = new(selectedRulesIdsList.Count);

                (List<(long, string)> skipped, int totalCount) = await TransformRulesInChunksAsync(orderedRuleIds: selectedRulesIdsList,
                appSettings: transformationSettings, awsNetworkFirewallCompatible: false,
                definedAwsRuleVariables: [], appendCompiledRule: compiledRules.Add);

                // Each skipped rule is reported as a warning with its SID, and the response is
                // still Ok.
                foreach ((long sid, string warning) in skipped)
                {
                    _logger.LogWarning("Rule with SID {Sid} was skipped from the export: {Warning}", sid, warning);
                }

                _logger.LogDebug("Exiting GetTransformedIDSRulesForExportsAsync successfully");

                return new ServiceResponse<ICollection<(long sid, string ruleSource)>>(true, ResponseStatus.Ok, compiledRules);
            }
            catch (Exception ex)
            {
                // Errors while selecting or compiling end up here and return BackendError with the
                // exception message.
                _logger.LogError(ex, "Error in GetTransformedIDSRulesForExportsAsync: {Msg}", ex.Message);
                _logger.LogDebug(ex.ToString());

                return new ServiceResponse<ICollection<(long sid, string ruleSource)>>(false, ResponseStatus.BackendError,
                    "Unexpected error encountered while retrieving IDS Rules, message: " + ex.Message + ".");
            }
        }
    }
}
