/*
 * Maps configuration attributes to output DTOs. The two fields describing how the attribute
 * relates to the default conf group's value come from the caller rather than from the attribute
 * itself.
 */
using BrameRix.Dtos.ConfGroupDto;
using BrameRix.Models;

namespace BrameRix.Infrastructure.Extensions.DtoMapping;

public static class ConfAttributeMappingExtensions
{
    public static ConfAttributeOutputDto ToDto(this ConfAttribute confAttribute, bool isOverridingDefaultConfGroupValue, string defaultConfGroupValue)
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

    /// <summary>
    /// Every element is mapped as not overriding and with a null default value, so callers that
    /// need those fields must use the single-item overload. ConfSetMappingExtensions uses this
    /// overload for a set's attributes.
    /// </summary>
    public static ICollection<ConfAttributeOutputDto> ToDto(this IEnumerable<ConfAttribute> confAttributes)
    {
        return confAttributes.Select(ca => ca.ToDto(false, null)).ToList();
    }
}
