/*
 * Maps configuration attributes to output objects, copying display, ordering and value fields. It
 * also adds two values the attribute cannot know itself: whether it overrides the default group's
 * value, and what that default is.
 */
using BrameRix.Dtos.ConfGroupDto;
using BrameRix.Models;

namespace BrameRix.Infrastructure.Extensions.DtoMapping;

public static class ConfAttributeMappingExtensions
{
    /// <summary>
    /// The caller supplies the override flag and default value, since they depend on data outside
    /// the attribute.
    /// </summary>
    public static ConfAttributeOutputDto ToDto(
        this ConfAttribute confAttribute,
        bool isOverridingDefaultConfGroupValue,
        string? defaultConfGroupValue)
    {
        return new ConfAttributeOutputDto
        {
            Id = confAttribute.Id,
            TargetSoftware = confAttribute.TargetSoftware,
            ConfigurationSection = confAttribute.ConfigurationSection,
            ConfigurationSectionOrder = confAttribute.ConfigurationSectionOrder,
            ConfigurationSubSection = confAttribute.ConfigurationSubSection,
            ConfigurationSubSectionOrder = confAttribute.ConfigurationSubSectionOrder,
            DisplayName = confAttribute.DisplayName,
            DisplayOptions = confAttribute.DisplayOptions,
            Type = confAttribute.Type,
            Key = confAttribute.Key,
            Value = confAttribute.Value,
            Order = confAttribute.Order,
            IsDefault = confAttribute.IsDefault,
            IsTemplate = confAttribute.IsTemplate,
            IsOverridingDefaultConfGroupValue = isOverridingDefaultConfGroupValue,
            DefaultConfGroupValue = defaultConfGroupValue
        };
    }

    public static ICollection<ConfAttributeOutputDto> ToDto(this IEnumerable<ConfAttribute> confAttributes)
    {
        // The collection overload has no default group to compare with, so every item is marked as
        // not overriding, with a null default.
        return [.. confAttributes.Select(ca => ca.ToDto(false, null))];
    }
}
