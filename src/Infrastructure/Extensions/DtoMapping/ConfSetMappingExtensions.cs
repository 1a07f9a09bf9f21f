/*
 * Maps configuration sets to output objects, deriving the profiles a set uses from its attributes
 * rather than reading them from the set.
 */
using System.Collections.Generic;
using System.Linq;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Dtos.ConfGroupDto;
using BrameRix.Models;

namespace BrameRix.Infrastructure.Extensions.DtoMapping;

public static class ConfSetMappingExtensions
{
    /// <summary>
    /// Both ConfAttributes and ConfigurationProfiles are null when the set's attributes are null.
    /// </summary>
    public static ConfSetOutputDto ToDto(this ConfSet confSet)
    {
        return new()
        {
            Id = confSet.Id,
            Notes = confSet.Notes,
            Version = confSet.Version,
            CreatedBy = confSet.CreatedBy,
            CreatedAt = confSet.CreatedAt,
            ConfAttributes = confSet.ConfAttributes?.ToDto(),
            ConfigurationProfiles = confSet.ConfAttributes?.GetConfigurationProfileOutputDtos(),
        };
    }

    public static ICollection<ConfSetOutputDto> ToDto(this IEnumerable<ConfSet> confSets)
    {
        return [.. confSets.Select(cs => cs.ToDto())];
    }

    /// <summary>
    /// Keeps attributes that reference a profile, then keeps one profile per Id, with the first
    /// seen winning. Ten attributes from two profiles yield two entries.
    /// </summary>
    private static ICollection<ConfigurationProfileOutputDto>? GetConfigurationProfileOutputDtos(this IEnumerable<ConfAttribute> confAttributes)
    {
        if (confAttributes == null)
            return null;

        return confAttributes
            .Where(ca => ca.ConfigurationProfile != null)
            .Select(ca => ca.ConfigurationProfile!)
            .DistinctBy(cp => cp.Id)
            .ToDto();
    }

}
