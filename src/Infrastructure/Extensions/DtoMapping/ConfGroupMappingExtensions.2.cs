/*
 * Maps a conf group to its output DTO and passes hosts and conf sets to their own collection
 * mappers. A null Hosts or ConfSets collection stays null in the DTO, and the collection overload
 * keeps source order.
 */
using BrameRix.Dtos.ConfGroupDto;
using BrameRix.Models;

namespace BrameRix.Infrastructure.Extensions.DtoMapping;

public static class ConfGroupMappingExtensions
{
    public static ConfGroupOutputDto ToDto(this ConfGroup confGroup)
    {
        return new ConfGroupOutputDto
        {
            Id = confGroup.Id,
            Name = confGroup.Name,
            Description = confGroup.Description,
            Hosts = confGroup.Hosts?.ToDto(),
            ConfSets = confGroup.ConfSets?.ToDto()
        };
    }

    public static ICollection<ConfGroupOutputDto> ToDto(this IEnumerable<ConfGroup> confGroups)
    {
        return confGroups.Select(cg => cg.ToDto()).ToList();
    }
}
