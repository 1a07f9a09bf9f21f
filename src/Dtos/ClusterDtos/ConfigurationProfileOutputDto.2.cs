/*
 * Output shape of a configuration profile: id, name, version, target software and description.
 */
using System;

namespace BrameRix.Dtos.ClusterDtos;

public class ConfigurationProfileOutputDto
{
    /// <summary>
    /// No JsonPropertyName attributes, so the serializer's naming policy decides the JSON names.
    /// </summary>
    public Int64 Id { get; set; }
    public string? Name { get; set; }
    public string? Version { get; set; }
    public string? TargetSoftware { get; set; }
    public string? Description { get; set; }
}
