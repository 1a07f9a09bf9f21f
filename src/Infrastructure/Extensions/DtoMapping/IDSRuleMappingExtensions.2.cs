/*
 * Maps IDS rules, along with their rule attributes, rule sources and categories, to output DTOs.
 * The rule mapper calls the attribute, source, category and deployment-template mappers for its
 * nested data. It sorts attributes by type and then name, and sources by name, so the output order
 * does not depend on how the model holds them. Each collection overload applies its single-item
 * mapper and returns a list.
 */
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Models;

namespace BrameRix.Infrastructure.Extensions.DtoMapping;

public static class IDSRuleMappingExtensions
{
    /// <summary>
    /// Null navigation collections stay null and do not become empty lists; sorting runs on the
    /// mapped DTOs, so attributes given as (Type, Name) pairs (B,x), (A,y), (A,x) come out as
    /// (A,x), (A,y), (B,x).
    /// </summary>
    public static IDSRuleOutputDto ToDto(this IDSRule rule)
    {
        return new IDSRuleOutputDto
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
            Status = rule.Status,
            Category = rule.Category?.ToDto(),
            Software = rule.Software,
            RuleAttributes = rule.RuleAttributes?.Select(ra => ra.ToDto()).OrderBy(ra => ra.Type).ThenBy(ra => ra.Name).ToList(),
            RuleSources = rule.RuleSources?.Select(rs => rs.ToDto()).OrderBy(rs => rs.Name).ToList(),
            DeploymentMode = rule.DeploymentMode, 
            DeploymentTemplate = rule.DeploymentTemplate?.ToDto(),
            CreatedAt = rule.CreatedAt,
            UpdatedAt = rule.UpdatedAt
        };
    }

    public static ICollection<IDSRuleOutputDto> ToDto(this IEnumerable<IDSRule> rules)
    {
        return rules.Select(r => r.ToDto()).ToList();
    }
    
    
    /// <summary>
    /// Label joins Name and Value with a colon, so Name "severity" and Value "high" give
    /// "severity:high"; a null part becomes empty text in the interpolation.
    /// </summary>
    public static RuleAttributeOutputDto ToDto(this RuleAttribute ruleAttribute)
    {
        return new RuleAttributeOutputDto()
        {
            Id = ruleAttribute.Id,
            Type = ruleAttribute.Type,
            Name = ruleAttribute.Name,
            Value = ruleAttribute.Value,
            Label = $"{ruleAttribute.Name}:{ruleAttribute.Value}"

        };
    }
    public static ICollection<RuleAttributeOutputDto> ToDto(this IEnumerable<RuleAttribute> ruleAttributes)
    {
        return ruleAttributes.Select(ra => ra.ToDto()).ToList();
        
    }

    // ruleSourceMappingExtensions
    public static RuleSourceOutputDto ToDto(this RuleSource ruleSource)
    {
        return new RuleSourceOutputDto()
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
    
    /// <summary>
    /// ParentCategoryId is null when ParentCategory is null, and RulesCount is 0 when IDSRules is
    /// null.
    /// </summary>
    public static CategoryOutputDto ToDto(this Category category)
    {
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
}
