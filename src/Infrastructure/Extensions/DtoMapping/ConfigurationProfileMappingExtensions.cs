/*
 * Maps configuration profiles to output objects with null-tolerant overloads: a null profile maps
 * to null and a null collection to an empty list.
 */
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Models;

namespace BrameRix.Infrastructure.Extensions.DtoMapping;

public static class ConfigurationProfileMappingExtensions
{
    public static ConfigurationProfileOutputDto? ToDto(this ConfigurationProfile? configurationProfile)
    {
        if (configurationProfile == null)
            return null;

        return new ConfigurationProfileOutputDto
        {
            Id = configurationProfile.Id,
            Name = configurationProfile.Name,
            Version = configurationProfile.Version,
            TargetSoftware = configurationProfile.TargetSoftware,
            Description = configurationProfile.Description
        };
    }

    public static ICollection<ConfigurationProfileOutputDto> ToDto(this IEnumerable<ConfigurationProfile>? configurationProfiles)
    {
        if (configurationProfiles == null)
            return [];

        // Each element goes through the single-item overload, so a null element in the input
        // becomes a null entry in the list.
        return [.. configurationProfiles.Select(cp => cp.ToDto())];
    }
}
