/*
 * Builds the filtered, sorted rule query behind IDS rule searches, and applies two bulk edits to
 * rules. BuildIDSRulesSearchQuery composes an IQueryable over _dbcontext.IDSRules in a fixed
 * order: loading options, eager includes, category, status, text and tag filters, then sorting.
 * Nothing reaches the database until a caller enumerates the result. ChangeIDSRulesActionAsync
 * writes the new action with a single database update. ChangeIDSRulesCategoryAsync loads the
 * selected rules, derives each rule's category from its message and saves through the shared
 * context.
 */
using BrameRix.Data;
using BrameRix.Dtos.CommonDtos;
using BrameRix.Dtos.HostDtos;
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Dtos.ManagmentDtos;
using BrameRix.Dtos.MicroserviceTemplateDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BrameRix.Services.IDSRuleService;

public partial class IDSRuleService : IIDSRuleService
{
    /// <summary>
    ///     Build IDSRule query
    /// </summary>
    public IQueryable<IDSRule> BuildIDSRulesSearchQuery(bool trackEntities, GetIDSRulesInputDto input,
        bool includeCategories = true, bool includeRuleAttributes = true, bool includeRuleSources = true,
        bool includeDeploymentTemplate = true)
    {
        IQueryable<IDSRule> query = _dbcontext.IDSRules;

        if (includeCategories || includeRuleAttributes || includeRuleSources || includeDeploymentTemplate)
        {
            // When any related data is included, split query mode loads each included collection
            // with its own SQL statement. Without it, the deployment template's four child
            // collections would be joined into one row set that multiplies with every extra child
            // row.
            query = query.AsSplitQuery();
        }

        if (!trackEntities)
        {
            // Read-only callers pass false so the returned rules are not tracked by the context.
            // Entities loaded this way are not saved by a later SaveChangesAsync.
            query = query.AsNoTracking();
        }


        //Include/Join related items
        if (includeCategories)
        {
            query = query.Include(r => r.Category);
        }

        if (includeRuleAttributes)
        {
            query = query.Include(r => r.RuleAttributes);
        }

        if (includeRuleSources)
        {
            query = query.Include(r => r.RuleSources);
        }

        if (includeDeploymentTemplate)
        {
            // The query starts again from DeploymentTemplate for each branch because a ThenInclude
            // chain only goes deeper along one path. This loads the template's instances, hosts,
            // configuration groups and clusters together with the entity each link points to.
            query = query.Include(r => r.DeploymentTemplate)
                .ThenInclude(dt => dt.Instances)
                .ThenInclude(i => i.Instance)
                .Include(r => r.DeploymentTemplate)
                .ThenInclude(dt => dt.Hosts)
                .ThenInclude(h => h.Host)
                .Include(r => r.DeploymentTemplate)
                .ThenInclude(dt => dt.ConfGroups)
                .ThenInclude(cg => cg.ConfGroup)
                .Include(r => r.DeploymentTemplate)
                .ThenInclude(dt => dt.Clusters)
                .ThenInclude(c => c.Cluster);
        }

        //Setup Filters and searches

        //Category Filter
        if (input.CategoryFilter.Count > 0)
        {
            _logger.LogDebug("setting CategoryFilter to Categories with Id: {CategoriesIds}",
                string.Join(", ", input.CategoryFilter.Select(x => x.Id)));
            var categoriesIds = input.CategoryFilter.Select(cat => cat.Id).ToList();
            // The ids are copied into a plain list so the provider can turn the check into an IN
            // list. A rule passes when its category is any one of the chosen ones.
            query = query.Where(r => categoriesIds.Contains(r.Category.Id));
        }

        //Status Filter
        if (input.StatusFilter.Count > 0)
        {
            _logger.LogDebug("setting StatusFilter to Status with Id: {StatusesIds}",
                string.Join(", ", input.StatusFilter.Select(x => x)));
            // Each filter list (CategoryFilter, StatusFilter, Search, TagsFilter) is read through
            // Count with no null check, so callers must send empty lists rather than null.
            query = query.Where(r => input.StatusFilter.Contains(r.Status));
        }

        //Search Terms
        if (input.Search.Count > 0)
        {
            _logger.LogDebug("setting Search Query to : {QueryItems}", string.Join(", ", input.Search));

            // Every term adds its own Where, so a rule must contain all terms. Both sides are
            // lowercased, so matching ignores case. For example, Search [" HTTP ", "get"] becomes
            // "http" and "get", and only rules whose source code contains both remain.
            var splittedQueryTerms = input.Search.Select(q => q.Trim().ToLower()).ToList();
            foreach (var queryTerm in splittedQueryTerms)
            {
                query = query.Where(r => r.SignatureSourceCode.ToLower().Contains(queryTerm));
            }
        }

        #region attribute filters

        //RuleAction Filter
        var ruleActionFilterTags = input.TagsFilter.Where(tg => tg.Type == RuleAttributeType.RuleAction).ToList();
        if (ruleActionFilterTags.Count > 0)
        {
            _logger.LogDebug("setting RuleAction TagsFilter to: {TagsFilter}", string.Join(",", ruleActionFilterTags));
            // Tags of one type are OR-ed together, starting from a false seed, so a rule passes if
            // it matches any one action tag. A rule also passes when its lowercased
            // SignatureAction equals the tag value, even if it has no matching attribute.
            var outerPredicate = PredicateBuilder.False<IDSRule>();
            foreach (var tagFilter in ruleActionFilterTags)
            {
                outerPredicate = outerPredicate.Or(p =>
                    p.RuleAttributes.Any(ra =>
                        ra.Type == tagFilter.Type && ra.Name == tagFilter.Name && ra.Value == tagFilter.Value));
                outerPredicate = outerPredicate.Or(p => p.SignatureAction.ToLower() == tagFilter.Value);
            }

            query = query.Where(outerPredicate);
        }


        //RuleProtocol also Applayers Filter
        var ruleProtocolFilterTags = input.TagsFilter.Where(tg => tg.Type == RuleAttributeType.RuleProtocol).ToList();
        if (ruleProtocolFilterTags.Count > 0)
        {
            _logger.LogDebug("setting RuleProtocol TagsFilter to: {TagsFilter}",
                string.Join(",", ruleProtocolFilterTags));
            // Protocol and class-type tags are also OR-ed within their own group. Each group is
            // added as a separate Where, so it must also hold alongside every other active filter.
            var outerPredicate = PredicateBuilder.False<IDSRule>();
            foreach (var tagFilter in ruleProtocolFilterTags)
            {
                outerPredicate = outerPredicate.Or(p =>
                    p.RuleAttributes.Any(ra =>
                        ra.Type == tagFilter.Type && ra.Name == tagFilter.Name && ra.Value == tagFilter.Value));
            }

            query = query.Where(outerPredicate);
        }

        //RuleClassType Filter
        var ruleClassTypeFilterTags =
            input.TagsFilter.Where(tg => tg.Type == RuleAttributeType.RuleClassType).ToList();
        if (ruleClassTypeFilterTags.Count > 0)
        {
            _logger.LogDebug("setting RuleClassType TagsFilter to: {TagsFilter}",
                string.Join(",", ruleClassTypeFilterTags));
            var outerPredicate = PredicateBuilder.False<IDSRule>();
            foreach (var tagFilter in ruleClassTypeFilterTags)
            {
                outerPredicate = outerPredicate.Or(p =>
                    p.RuleAttributes.Any(ra =>
                        ra.Type == tagFilter.Type && ra.Name == tagFilter.Name && ra.Value == tagFilter.Value));
            }

            query = query.Where(outerPredicate);
        }


        //RuleReference Filter
        var ruleReferenceFilterTags =
            input.TagsFilter.Where(tg => tg.Type == RuleAttributeType.RuleRefrence).ToList();
        if (ruleReferenceFilterTags.Count > 0)
        {
            _logger.LogDebug("setting RuleReference TagsFilter to: {TagsFilter}",
                string.Join(",", ruleReferenceFilterTags));
            // Reference, metadata and user-added tags are AND-ed from a true seed, so a rule needs
            // an attribute for every tag of that type. For example, reference tags A and B keep
            // only rules that carry both A and B.
            var outerPredicate = PredicateBuilder.True<IDSRule>();
            foreach (var tagFilter in ruleReferenceFilterTags)
            {
                outerPredicate = outerPredicate.And(p =>
                    p.RuleAttributes.Any(ra =>
                        ra.Type == tagFilter.Type && ra.Name == tagFilter.Name && ra.Value == tagFilter.Value));
            }

            query = query.Where(outerPredicate);
        }

        //RuleMetadata Filter
        var ruleMetadataFilterTags =
            input.TagsFilter.Where(tg => tg.Type == RuleAttributeType.RuleMetadata).ToList();
        if (ruleMetadataFilterTags.Count > 0)
        {
            _logger.LogDebug("setting RuleMetadata TagsFilter to: {TagsFilter}",
                string.Join(",", ruleMetadataFilterTags));
            var outerPredicate = PredicateBuilder.True<IDSRule>();
            foreach (var tagFilter in ruleMetadataFilterTags)
            {
                outerPredicate = outerPredicate.And(p =>
                    p.RuleAttributes.Any(ra =>
                        ra.Type == tagFilter.Type && ra.Name == tagFilter.Name && ra.Value == tagFilter.Value));
            }

            query = query.Where(outerPredicate);
        }

        //UserAdded Filter
        var userAddedFilterTags = input.TagsFilter.Where(tg => tg.Type == RuleAttributeType.UserAdded).ToList();
        if (userAddedFilterTags.Count > 0)
        {
            _logger.LogDebug("setting UserAdded TagsFilter to: {TagsFilter}", string.Join(",", userAddedFilterTags));
            var outerPredicate = PredicateBuilder.True<IDSRule>();
            foreach (var tagFilter in userAddedFilterTags)
            {
                outerPredicate = outerPredicate.And(p =>
                    p.RuleAttributes.Any(ra =>
                        ra.Type == tagFilter.Type && ra.Name == tagFilter.Name && ra.Value == tagFilter.Value));
            }

            query = query.Where(outerPredicate);
        }


        #endregion

        #region OrderBy

        //Order By
        if (input.OrderBy != null)
        {
            _logger.LogDebug("setting OrderBy to : {OrderBy}", input.OrderBy);
            // The sort key is lowercased before matching, so "Message" and "message" pick the same
            // case. An unknown key falls back to sorting by Id.
            switch (input.OrderBy.ToLower())
            {
                case "id":
                    query = query.OrderBy(r => r.Id);
                    break;
                // The switch compares against the lowercased key, so this constant only matches if
                // its own value is lowercase. It sorts by signature id, and within one id puts the
                // newest revision first.
                case SIDPatternMatchGroupName:
                    query = query.OrderBy(r => r.SignatureId).ThenByDescending(r => r.SignatureRev);
                    break;
                case "message":
                    query = query.OrderBy(r => r.SignatureMessage);
                    break;
                case "category":
                    query = query.OrderBy(r => r.Category.Name);
                    break;
                case "deploymentsettings":
                    query = query.OrderBy(r => r.DeploymentMode).ThenBy(r => r.DeploymentTemplate.Name);
                    break;
                case "status":
                    query = query.OrderBy(r => r.Status);
                    break;
                case "software":
                    // This orders by the first entry of each rule's Software collection.
                    query = query.OrderBy(r => r.Software.First());
                    break;
                default:
                    query = query.OrderBy(r => r.Id);
                    break;
            }

            if (input.DescendingOrder)
            {
                _logger.LogDebug("setting DescendingOrder");
                // Reverse flips the whole ordering, including any secondary key. For the signature
                // id sort, this gives descending ids with revisions in ascending order. Without a
                // sort key, DescendingOrder has no effect and the query stays in ascending Id
                // order.
                query = query.Reverse();
            }
        }
        else
        {
            _logger.LogDebug("by default, order by id");
            query = query.OrderBy(r => r.Id);
        }

        #endregion

        // The query is returned unexecuted, so callers can still page, project or add filters
        // before it runs.
        return query;
    }

    public async Task<ServiceResponse<bool>> ChangeIDSRulesActionAsync(ChangeIDSRulesActionInputDto input,
        string? changedBy)
    {
        // ExecuteUpdateAsync sends one UPDATE for the matching ids straight to the database
        // without loading entities. Rule instances already tracked by the context keep their old
        // action until reloaded. Ids that match nothing, or an empty id list, simply update no
        // rows.
        await _dbcontext.IDSRules.Where(r => input.RuleIds.Contains(r.Id))
            .ExecuteUpdateAsync(setters => setters.SetProperty(r => r.SignatureAction, input.Action));

        // The response reports success whenever the update does not throw, including when no rows
        // matched.
        return new ServiceResponse<bool>
        {
            IsSuccess = true,
            Message = "annotation message successfully updated.",
            Data = true
        };
    }

    public async Task<ServiceResponse<bool>> ChangeIDSRulesCategoryAsync(ChangeIDSRulesCategoryInputDto input,
        string? changedBy)
    {
        // The rules are listed before the loop so every category change is made on loaded
        // instances and written in one save.
        foreach (var rule in await GetIDSRulesFromBigIdQuery(input.RuleIds).ToListAsync())
        {
            var category = PrepareCategoryResult(rule.SignatureMessage);
            // When no category is found for a rule's message, that rule keeps its current category
            // and processing continues with the next rule.
            if (category != null)
            {
                rule.CategoryId = category.Id;
            }
        }

        // A single SaveChangesAsync writes every reassigned category together after the loop.
        await _dbcontext.SaveChangesAsync();

        return new ServiceResponse<bool>
        {
            IsSuccess = true,
            Message = "Category message successfully updated.",
            Data = true
        };
    }
}
