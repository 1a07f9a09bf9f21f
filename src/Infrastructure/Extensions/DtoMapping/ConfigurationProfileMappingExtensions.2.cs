/*
 * Maps configuration profiles to output DTOs and treats null input differently for a single item
 * than for a collection.
 */
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Models;

namespace BrameRix.Infrastructure.Extensions.DtoMapping;

public static class ConfigurationProfileMappingExtensions
{
    public static ConfigurationProfileOutputDto ToDto(this ConfigurationProfile configurationProfile)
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

    /// <summary>
    /// A null collection becomes an empty list rather than null, while a null element inside a
    /// collection becomes a null entry through the single-item overload.
    /// </summary>
    public static ICollection<ConfigurationProfileOutputDto> ToDto(this IEnumerable<ConfigurationProfile> configurationProfiles)
    {
        if (configurationProfiles == null)
            return new List<ConfigurationProfileOutputDto>();
            
        return configurationProfiles?.Select(cp => cp.ToDto()).ToList();
    }
}
