/*
 * Assembles an IQueryable of IDS rules for the search screen without running it. Optional eager
 * loading of the category, attributes, sources and deployment template graph comes first, then
 * each non-empty filter in the input adds its own Where, and an ordering is applied last. Separate
 * Where calls combine with AND, so a rule must pass every active filter group, while tags inside
 * one group are joined with OR or AND depending on their type. The caller executes the returned
 * query, and the tracking flag decides whether loaded rules can be saved back through the same
 * context.
 */
using BrameRix.Data;
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Helpers;
using BrameRix.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameRix.Services.IDSRuleService;

public partial class IDSRuleService : IIDSRuleService
{
  /// <summary>
  /// The four include flags default to true, so a caller that needs only the rule rows must switch
  /// each one off.
  /// </summary>
  public IQueryable<IDSRule> BuildIDSRulesSearchQuery(bool trackEntities, GetIDSRulesInputDto input, bool includeCategories = true, bool includeRuleAttributes = true, bool includeRuleSources = true, bool includeDeploymentTemplate = true)
  {
    IQueryable<IDSRule> query = _dbcontext.IDSRules;

    if (includeCategories || includeRuleAttributes || includeRuleSources || includeDeploymentTemplate)
    {
      // With several collection Includes, a single SQL join would repeat each rule row once per
      // combination of child rows; a split query loads each included collection with its own SQL
      // statement instead.
      query = query.AsSplitQuery();
    }

    #region Efficiency
    if (!trackEntities)
    {
      // Untracked rules are not saved by SaveChanges, so callers that edit the results must pass
      // trackEntities as true.
      query = query.AsNoTracking();
    }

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
      // DeploymentTemplate is included four times because each ThenInclude chain follows one
      // branch, and repeating the Include is how clusters, conf groups, hosts and instances are
      // all loaded with their linked entities.
      query = query.Include(r => r.DeploymentTemplate)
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
          .ThenInclude(i => i.Instance);
    }
    #endregion Efficiency

    if (input.CategoryFilter.Count > 0)
    {
      _logger.LogDebug("setting CategoryFilter to Categories with Id: {CategoriesIds}", string.Join(", ", input.CategoryFilter.Select(x => x.Id.ToString())));
      // The ids are copied into a plain list so Contains can become an SQL IN; categories 3 and 7
      // keep only rules whose category id is 3 or 7.
      List<long> categoriesIds = input.CategoryFilter.Select(cat => cat.Id).ToList();
      query = query.Where(r => categoriesIds.Contains(r.Category.Id));
    }

    if (input.StatusFilter.Count > 0)
    {
      _logger.LogDebug("setting StatusFilter to Status with Id: {StatusesIds}", string.Join(", ", input.StatusFilter.Select(x => x.ToString())));
      query = query.Where(r => input.StatusFilter.Contains(r.Status));
    }

    if (input.OverriddenFilter.Count > 0)
    {
      _logger.LogDebug("setting OverriddenFilter to: {OverriddenValues}", string.Join(", ", input.OverriddenFilter));
      var overriddenFilterPredicate = PredicateBuilder.False<IDSRule>();
      // Distinct drops repeated values so each override state adds one branch; seeded with False
      // and joined by Or, a rule passes when it matches any requested value.
      foreach (var overriddenValue in input.OverriddenFilter.Distinct())
      {
        overriddenFilterPredicate = overriddenFilterPredicate.Or(HasOverrideOf(overriddenValue));
      }
      query = query.Where(overriddenFilterPredicate);
    }

    if (input.Search.Count > 0)
    {
      _logger.LogDebug("setting Search Query to : {QueryItems}", string.Join(", ", input.Search));
      // Terms are trimmed and lowercased, and the source is lowercased in the query, so matching
      // ignores case. Each term adds its own Where, so ["http", " GET "] keeps only rules whose
      // source contains both "http" and "get".
      List<string> querySplitted = input.Search.Select(q => q.Trim().ToLower()).ToList();
      foreach (var queryTerm in querySplitted)
      {
        query = query.Where(r => r.SignatureSourceCode.ToLower().Contains(queryTerm));
      }
    }

    // Each selected action tag adds two OR branches: a stored attribute with the same type, name
    // and value, or the effective action (the override when set, else the signature action)
    // lowercased and compared to the tag value.
    List<RuleTagDto> actionsTags = input.TagsFilter.Where(tg => tg.Type == RuleAttributeType.RuleAction).ToList();
    if (actionsTags.Count > 0)
    {
      _logger.LogDebug("setting RuleAction TagsFilter to: {TagsFilter}", string.Join(",", actionsTags));
      var predicate = PredicateBuilder.False<IDSRule>();
      foreach (var tagFilter in actionsTags)
      {
        // foreach gives every iteration a fresh tagFilter, so each lambda captures its own tag
        // rather than the last one.
        predicate = predicate.Or(p => p.RuleAttributes.Any(ra => ra.Type == tagFilter.Type && ra.Name == tagFilter.Name && ra.Value == tagFilter.Value));
        predicate = predicate.Or(p => (p.SignatureActionOverride ?? p.SignatureAction).ToLower() == tagFilter.Value);
      }
      query = query.Where(predicate);
    }

    List<RuleTagDto> protocolTags = input.TagsFilter.Where(tg => tg.Type == RuleAttributeType.RuleProtocol).ToList();
    if (protocolTags.Count > 0)
    {
      _logger.LogDebug("setting RuleProtocol TagsFilter to: {TagsFilter}", string.Join(",", protocolTags));
      var predicate = PredicateBuilder.False<IDSRule>();
      foreach (var tagFilter in protocolTags)
      {
        // Protocol tags are any-match: one attribute equal to any selected tag in type, name and
        // value is enough.
        predicate = predicate.Or(p => p.RuleAttributes.Any(ra => ra.Type == tagFilter.Type && ra.Name == tagFilter.Name && ra.Value == tagFilter.Value));
      }
      query = query.Where(predicate);
    }

    List<RuleTagDto> classTypeTags = input.TagsFilter.Where(tg => tg.Type == RuleAttributeType.RuleClassType).ToList();
    if (classTypeTags.Count > 0)
    {
      _logger.LogDebug("setting RuleClassType TagsFilter to: {TagsFilter}", string.Join(",", classTypeTags));
      var predicate = PredicateBuilder.False<IDSRule>();
      foreach (var tagFilter in classTypeTags)
      {
        // Class type tags are any-match in the same way as protocols.
        predicate = predicate.Or(p => p.RuleAttributes.Any(ra => ra.Type == tagFilter.Type && ra.Name == tagFilter.Name && ra.Value == tagFilter.Value));
      }
      query = query.Where(predicate);
    }

    List<RuleTagDto> referenceTags = input.TagsFilter.Where(tg => tg.Type == RuleAttributeType.RuleReference).ToList();
    if (referenceTags.Count > 0)
    {
      _logger.LogDebug("setting RuleReference TagsFilter to: {TagsFilter}", string.Join(",", referenceTags));
      // Seeded with True and joined by And, so a rule must carry every selected reference, unlike
      // the action, protocol and class type groups.
      var predicate = PredicateBuilder.True<IDSRule>();
      foreach (var tagFilter in referenceTags)
      {
        predicate = predicate.And(p => p.RuleAttributes.Any(ra => ra.Type == tagFilter.Type && ra.Name == tagFilter.Name && ra.Value == tagFilter.Value));
      }
      query = query.Where(predicate);
    }

    List<RuleTagDto> metadataTags = input.TagsFilter.Where(tg => tg.Type == RuleAttributeType.RuleMetadata).ToList();
    if (metadataTags.Count > 0)
    {
      _logger.LogDebug("setting RuleMetadata TagsFilter to: {TagsFilter}", string.Join(",", metadataTags));
      var predicate = PredicateBuilder.True<IDSRule>();
      foreach (var tagFilter in metadataTags)
      {
        // Metadata tags are all-match: each one must appear among the rule's attributes.
        predicate = predicate.And(p => p.RuleAttributes.Any(ra => ra.Type == tagFilter.Type && ra.Name == tagFilter.Name && ra.Value == tagFilter.Value));
      }
      query = query.Where(predicate);
    }


    List<RuleTagDto> userAddedTags = input.TagsFilter.Where(tg => tg.Type == RuleAttributeType.UserAdded).ToList();
    if (userAddedTags.Count > 0)
    {
      _logger.LogDebug("setting UserAdded TagsFilter to: {TagsFilter}", string.Join(",", userAddedTags));
      var predicate = PredicateBuilder.True<IDSRule>();
      foreach (var tagFilter in userAddedTags)
      {
        // User-added tags are all-match as well.
        predicate = predicate.And(p => p.RuleAttributes.Any(ra => ra.Type == tagFilter.Type && ra.Name == tagFilter.Name && ra.Value == tagFilter.Value));
      }
      query = query.Where(predicate);
    }

    if (input.OrderBy != null)
    {
      _logger.LogDebug("setting OrderBy to : {OrderBy}", input.OrderBy);
      // The value is lowercased first, so "Message" and "message" pick the same case; unknown
      // values fall to the default ordering by Id.
      switch (input.OrderBy.ToLower())
      {
        case "id":
          {
            query = query.OrderBy(r => r.Id);
            break;
          }
        case SIDPatternMatchGroupName:
          {
            // Equal signature ids list the highest revision first.
            query = query.OrderBy(r => r.SignatureId)
                         .ThenByDescending(r => r.SignatureRev);
            break;
          }
        case "message":
          {
            query = query.OrderBy(r => r.SignatureMessage);
            break;
          }
        case "category":
          {
            query = query.OrderBy(r => r.Category.Name);
            break;
          }
        case "deploymentsettings":
          {
            // Rules with the same deployment mode are ordered by template name.
            query = query.OrderBy(r => r.DeploymentMode)
                         .ThenBy(r => r.DeploymentTemplate.Name);
            break;
          }
        case "status":
          {
            query = query.OrderBy(r => r.Status);
            break;
          }
        case "software":
          {
            // Orders by the first entry of Software.
            query = query.OrderBy(r => r.Software.First());
            break;
          }
        default:
          {
            query = query.OrderBy(r => r.Id);
            break;
          }
      }
      if (input.DescendingOrder)
      {
        _logger.LogDebug("setting DescendingOrder");
        // Reverse inverts the whole ordering, ThenBy included: for the signature-id case it yields
        // ids descending and revisions ascending.
        query = query.Reverse();
      }
    }
    else
    {
      _logger.LogDebug("by default, order by id");
      // Ordering by Id keeps the result order stable for paging; DescendingOrder has no effect in
      // this branch.
      query = query.OrderBy(r => r.Id);
    }

    return query;
  }
}
