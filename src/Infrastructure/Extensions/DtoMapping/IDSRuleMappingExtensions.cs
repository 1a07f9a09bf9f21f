/*
 * Turns stored rule entities and their related attributes, sources and categories into output DTOs
 * for the API, and turns threshold input into an entity. The single-item ToDto overloads copy the
 * fields, and the collection overloads apply them to each element and build a list. A rule's ToDto
 * calls the category, attribute and source mappers for its navigations, so the output contains
 * whatever related data was loaded with the entity.
 */
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Models;

namespace BrameRix.Infrastructure.Extensions.DtoMapping;

public static class IDSRuleMappingExtensions
{
    /// <summary>
    /// Related collections that are null stay null in the DTO rather than becoming empty lists.
    /// Attributes are sorted by Type, then Name, and sources by Name, after mapping, so the API
    /// order does not depend on the order they were loaded in.
    /// </summary>
    public static IDSRuleOutputDto ToDto(this IDSRule rule)
    {
        var dto = new IDSRuleOutputDto
        {
            Id = rule.Id,
            SignatureSourceCode = rule.SignatureSourceCode,
            SignatureAction = rule.SignatureAction,
            SignatureMessage = rule.SignatureMessage,
            SignatureId = rule.SignatureId,
            SignatureRev = rule.SignatureRev,
            SignatureClasstype = rule.SignatureClasstype,
            SignaturePriority = rule.SignaturePriority,
            SignatureTarget = rule.SignatureTarget,
            SignatureThreshold = rule.SignatureThreshold,
            SignatureActionOverride = rule.SignatureActionOverride,
            SignaturePriorityOverride = rule.SignaturePriorityOverride,
            SignatureTargetOverride = rule.SignatureTargetOverride,
            SignatureThresholdOverride = rule.SignatureThresholdOverride,
            Status = rule.Status,
            Software = rule.Software,
            Category = rule.Category?.ToDto(),
            RuleAttributes = rule.RuleAttributes?
                .Select(ra => ra.ToDto())
                .OrderBy(ra => ra.Type)
                .ThenBy(ra => ra.Name)
                .ToList(),
            RuleSources = rule.RuleSources?
                .Select(rs => rs.ToDto())
                .OrderBy(rs => rs.Name)
                .ToList(),
            DeploymentMode = rule.DeploymentMode,
            DeploymentTemplate = rule.DeploymentTemplate?.ToDto(),
            CreatedAt = rule.CreatedAt,
            UpdatedAt = rule.UpdatedAt
        };
        return dto;
    }

    public static ICollection<IDSRuleOutputDto> ToDto(this IEnumerable<IDSRule> rules)
    {
        return rules.Select(r => r.ToDto()).ToList();
    }

    public static RuleAttributeOutputDto ToDto(this RuleAttribute ruleAttribute)
    {
        // Label joins name and value with a colon, so name "os" and value "linux" give "os:linux";
        // C# concatenates a null part as an empty string.
        return new RuleAttributeOutputDto
        {
            Id = ruleAttribute.Id,
            Type = ruleAttribute.Type,
            Name = ruleAttribute.Name,
            Value = ruleAttribute.Value,
            Label = ruleAttribute.Name + ":" + ruleAttribute.Value,
        };
    }

    public static ICollection<RuleAttributeOutputDto> ToDto(this IEnumerable<RuleAttribute> ruleAttributes)
    {
        return ruleAttributes.Select(ra => ra.ToDto()).ToList();
    }

    public static RuleSourceOutputDto ToDto(this RuleSource ruleSource)
    {
        return new RuleSourceOutputDto
        {
            Id = ruleSource.Id,
            Name = ruleSource.Name,
            CreatedAt = ruleSource.CreatedAt,
            UpdatedAt = ruleSource.UpdatedAt
        };
    }

    public static ICollection<RuleSourceOutputDto> ToDto(this IEnumerable<RuleSource> ruleSources)
    {
        return ruleSources.Select(rs => rs.ToDto()).ToList();
    }

    public static CategoryOutputDto ToDto(this Category category)
    {
        // The parent id is read from the ParentCategory navigation rather than a key property, so
        // it is null whenever that navigation is null; a null IDSRules collection counts as 0
        // rules.
        return new CategoryOutputDto
        {
            Id = category.Id,
            ParentCategoryId = category.ParentCategory?.Id,
            Name = category.Name,
            Description = category.Description,
            RulesCount = category.IDSRules?.Count ?? 0
        };
    }

    public static ICollection<CategoryOutputDto> ToDto(this IEnumerable<Category> categories)
    {
        return categories.Select(c => c.ToDto()).ToList();
    }

    /// <summary>
    /// Copies the five threshold fields one-to-one with no checks on their values.
    /// </summary>
    public static SignatureThreshold ToEntity(this SignatureThresholdInputDto threshold)
    {
        return new SignatureThreshold()
        {
            Type = threshold.Type,
            Track = threshold.Track,
            Count = threshold.Count,
            Seconds = threshold.Seconds,
            Multiplier = threshold.Multiplier
        };
    }
}
