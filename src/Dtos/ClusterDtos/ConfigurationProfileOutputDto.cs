/*
 * Output summary of a configuration profile: id, name, version, target software and description,
 * all but the id optional.
 */
using System.Text.Json.Serialization;

namespace BrameRix.Dtos.ClusterDtos;

public class ConfigurationProfileOutputDto
{
    public long Id { get; set; }
    public string? Name { get; set; }
    public string? Version { get; set; }
    public string? TargetSoftware { get; set; }
    public string? Description { get; set; }
}
