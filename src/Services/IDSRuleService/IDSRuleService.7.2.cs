/*
 * Serves the paged IDS rule listing and builds rule queries for bulk actions. GetIDSRulesAsync
 * gets a filtered query from BuildIDSRulesSearchQuery, counts it, pages it, and returns the page
 * with category and tag lists, turning any exception into a BackendError response.
 * GetIdsRulesSearchQuery picks rules either by the same search filters or by an explicit list of
 * ids. It returns an IQueryable that it never runs, so the caller's enumeration hits the database.
 */
using BrameRix.Data;
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Infrastructure.Extensions.DtoMapping;
using BrameRix.Infrastructure.Helpers;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace BrameRix.Services.IDSRuleService
{
    public partial class IDSRuleService :IIDSRuleService
    {
        public async Task<ServiceResponse<GetIDSRulesOutputDto>> GetIDSRulesAsync(GetIDSRulesInputDto input)
        {
            try
            {
                _logger.LogDebug("Running GetIDSRulesAsync with Search: {Search} , StatusFilter: {StatusFilter} ,CategoryFilter: {CategoryFilter} , TagsFilter: {TagsFilter}, PageSize: {PageSize} ,PageNumber: {PageNumber} ,OrderBy: {OrderBy} ,DescendingOrder: {DescendingOrder}",
                      string.Join(",",input.Search), string.Join(",",input.StatusFilter), string.Join(",",input.CategoryFilter), string.Join(",",input.TagsFilter), input.PageSize, input.PageNumber,input.OrderBy, input.DescendingOrder);
                // The first argument is the tracking flag, false here because the listing only
                // reads. The four true flags include categories, attributes, sources and
                // deployment template, matching the parameter order used in
                // GetIdsRulesSearchQuery.
                IQueryable<IDSRule> idsRulesQuery = BuildIDSRulesSearchQuery(false, input, true, true, true, true);
                // Counted before Skip/Take, so the number covers every match rather than one page.
                int searchResultRulesCount = await idsRulesQuery.CountAsync();
                // The total ignores all filters, so the result can report "X of Y" matches.
                int allRulesCount = await _dbcontext.IDSRules.AsNoTracking().CountAsync();
                string logentry = ("Got {Count} IDS Rules in search results of {AllRulesCount} BrameRix has in total.");
                _logger.LogDebug(logentry, searchResultRulesCount, allRulesCount);
                // Pages are 1-based. PageNumber 3 with PageSize 20 skips 40 rows and takes rows 41
                // to 60.
                idsRulesQuery = idsRulesQuery.Skip((input.PageNumber - 1) * input.PageSize)
                    .Take(input.PageSize);
                
                // Every category is loaded on each call, whatever the filters. RulesCount counts
                // all rules in a category, not only the ones that match the search.
                List<CategoryOutputDto> categories =  await _dbcontext.Categories.AsNoTracking().AsSplitQuery().Include((cat) => cat.ParentCategory).Include(cat => cat.IDSRules).Select(cat => new CategoryOutputDto
                {
                    Id = cat.Id,
                    ParentCategoryId = cat.ParentCategory.Id,
                    Name = cat.Name,
                    Description = cat.Description,
                    RulesCount =  cat.IDSRules.Count
                }).ToListAsync();
                // Only these four attribute types become tags. Distinct removes repeated
                // Name/Value/Type triples shared by several rules.
                List<RuleTagDto> tags = await _dbcontext.RuleAttributes.AsNoTracking().Where(ra => ra.Type==RuleAttributeType.RuleAction 
                        || ra.Type == RuleAttributeType.RuleProtocol 
                        || ra.Type == RuleAttributeType.RuleClassType 
                        || ra.Type == RuleAttributeType.UserAdded).Select(ra => new RuleTagDto {Name=ra.Name,Value=ra.Value,Type= ra.Type }).Distinct().ToListAsync();
                // The paged query runs here, as the last of the database calls.
                List<IDSRule> pageRules = await idsRulesQuery.ToListAsync();

                var res = new GetIDSRulesOutputDto() {
                    IDSRules = pageRules.ToDto(),
                    PageNumber = input.PageNumber,
                    PageSize=input.PageSize,
                    Search = input.Search,
                    OrderBy = input.OrderBy,
                    DescendingOrder = input.DescendingOrder,
                    SearchResultIDSRulesCount = searchResultRulesCount,
                    TotalIDSRulesCount = allRulesCount,
                    Categories = categories,
                    Tags = tags
                };
                _logger.LogDebug("Exiting GetIDSRulesAsync successfully");
                return new ServiceResponse<GetIDSRulesOutputDto>(true, ResponseStatus.Ok,
                    res);
            }
            catch (Exception ex)
            {
                // The full exception text is also logged at debug level. The caller only gets a
                // generic message.
                _logger.LogError(ex, "Error in GetIDSRulesAsync: {Msg}", ex.Message);
                _logger.LogDebug(ex.ToString());
                return new ServiceResponse<GetIDSRulesOutputDto>(false, ResponseStatus.BackendError,
                    "Unexpected error encountered while retrieving IDS Rules.");
            }
        }

        /// <summary>
        /// Returns a BadRequest failure when the input for the chosen mode is missing. Otherwise it
        /// returns a query built but not yet run. Each include flag adds one navigation to the
        /// query.
        /// </summary>
        internal async Task<ServiceResponse<IQueryable<IDSRule>>> GetIdsRulesSearchQuery(bool trackEntities,bool applyActionOnAllSearchResults, GetIDSRulesInputDto? searchParameters, ICollection<IDSRuleInputDto>? rules, bool includeCategories = true,bool includeRuleAttributes=true,bool includeRuleSources=true, bool includeRuleDeploymentTemplate=true)
        {
            IQueryable<IDSRule> idsRuleSearchQuery;
            
            if (applyActionOnAllSearchResults)
            {
                // In all-results mode, rules is ignored and the search filters decide which rules
                // match.
                if (searchParameters is null)
                {
                    _logger.LogDebug("No search parameters were provided.");
                    return new ServiceResponse<IQueryable<IDSRule>>(false, ResponseStatus.BadRequest,
                        "No search parameters were provided.");
                }
                _logger.LogDebug("getting all search results");
                idsRuleSearchQuery =BuildIDSRulesSearchQuery(trackEntities, searchParameters, includeCategories, includeRuleAttributes, includeRuleSources, includeRuleDeploymentTemplate);    
            }
            else
            {
                // An empty list is rejected in the same way as null, so the query never runs with
                // an empty id filter.
                if (rules is null || rules.Count ==0)
                {
                    _logger.LogDebug("No Rules were provided.");
                    return new ServiceResponse<IQueryable<IDSRule>>(false, ResponseStatus.BadRequest,
                        "No Rules were provided.");
                }
                _logger.LogDebug("getting selected rules");
                // Only each DTO's Id is used. Repeated ids are harmless because the filter is a
                // membership test.
                var idsOfIdsRulesToApplyActionOn = rules.Select(r => r.Id).ToList();
                // Ids with no matching rule are simply left out of the result, not reported.
                idsRuleSearchQuery = _dbcontext.IDSRules.Where(i => idsOfIdsRulesToApplyActionOn.Contains(i.Id));
                // Entities are tracked unless the caller asks otherwise, so changes to the loaded
                // rules can be saved through the same context.
                if (!trackEntities)
                {
                    idsRuleSearchQuery = idsRuleSearchQuery.AsNoTracking();
                }
                if (includeCategories)
                {
                    idsRuleSearchQuery = idsRuleSearchQuery.Include((r) => r.Category);
                }
                if (includeRuleAttributes)
                {
                    idsRuleSearchQuery = idsRuleSearchQuery.Include((r) => r.RuleAttributes);
                }
                if (includeRuleSources)
                {
                    idsRuleSearchQuery = idsRuleSearchQuery.Include((r) => r.RuleSources);
                }
                if (includeRuleDeploymentTemplate)
                {
                    idsRuleSearchQuery = idsRuleSearchQuery.Include((r) => r.DeploymentTemplate);
                }
            }
            
            return new ServiceResponse<IQueryable<IDSRule>>(true, ResponseStatus.Ok, idsRuleSearchQuery);
        }
    }
}
