/*
 * Shapes a configuration group for output, together with its member hosts and the settings sets
 * attached to it.
 */
using BrameRix.Dtos.HostDtos;

namespace BrameRix.Dtos.ConfGroupDto;

public class ConfGroupOutputDto
{
        public long Id { get; set; }
        public string? Name { get; set; }
        public string? Description { get; set; }

        public ICollection<HostOutputDto>? Hosts { get; set; }
        public ICollection<ConfSetOutputDto>? ConfSets { get; set; }
}
