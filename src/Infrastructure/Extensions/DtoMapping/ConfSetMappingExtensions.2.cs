/*
 * Maps conf sets to output DTOs and adds the distinct configuration profiles that the set's
 * attributes refer to.
 */
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Dtos.ConfGroupDto;
using BrameRix.Models;

namespace BrameRix.Infrastructure.Extensions.DtoMapping;

public static class ConfSetMappingExtensions
{
    public static ConfSetOutputDto ToDto(this ConfSet confSet)
    {
        var configurationSetOutputDto = new ConfSetOutputDto()
        {
            Id = confSet.Id,
            Notes = confSet.Notes,
            Version = confSet.Version,
            CreatedBy = confSet.CreatedBy,
            CreatedAt = confSet.CreatedAt,
            ConfAttributes = confSet.ConfAttributes?.ToDto(),
            ConfigurationProfiles = confSet.ConfAttributes?.GetConfigurationProfileOutputDtos()
        };
        return configurationSetOutputDto;
    }

    public static ICollection<ConfSetOutputDto> ToDto(this IEnumerable<ConfSet> confSets)
    {
        return confSets.Select(cs => cs.ToDto()).ToList();
    }

    /// <summary>
    /// DistinctBy keeps the first profile per Id in attribute order. Attributes pointing at
    /// profiles 3, 3 and 7, plus one with no profile, give two DTOs: 3 first, then 7.
    /// </summary>
    private static ICollection<ConfigurationProfileOutputDto> GetConfigurationProfileOutputDtos(this IEnumerable<ConfAttribute> confAttributes)
    {
        if (confAttributes == null)
            return null;
        
        var configurationProfiles = confAttributes
            .Where(ca => ca.ConfigurationProfile != null)
            .Select(ca => ca.ConfigurationProfile)
            .DistinctBy(cp => cp.Id);

        return configurationProfiles.ToDto();
    }
}
