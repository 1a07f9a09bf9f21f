/*
 * One versioned settings snapshot of a configuration group. It records who created it and when,
 * its notes, the attributes it holds and the configuration profiles it references.
 */
using BrameRix.Dtos.ClusterDtos;

namespace BrameRix.Dtos.ConfGroupDto;

public class ConfSetOutputDto
{
    public long Id { get; set; }
    public string? Notes { get; set; }
    public long Version { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime CreatedAt { get; set; }

    public ICollection<ConfAttributeOutputDto>? ConfAttributes { get; set; }
    public ICollection<ConfigurationProfileOutputDto>? ConfigurationProfiles { get; set; }
}
