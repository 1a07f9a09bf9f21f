/*
 * Describes one target software package to install: its name, major version, version, software
 * type and the repository it comes from.
 */
using BrameRix.Models;
using System.ComponentModel.DataAnnotations;
using BrameRix.Security.Validation;
using System.Text.Json.Serialization;

namespace BrameRix.Dtos.ClusterDtos;

public class TargetSoftwareInputDto
{
    [JsonPropertyName("name")]
    [Required]
    [RegularExpression("^Suricata|Filebeat$", ErrorMessage = "Unsupported Target Software")]
    public string Name { get; set; }

    /// <summary>
    /// Needed unless Repository is PreInstalled, per RequiredIfNotEquals; when present it must be
    /// digits with at most one dotted part, so "7" and "7.0" pass and "7.0.1" fails.
    /// </summary>
    [JsonPropertyName("majorVersion")]
    [RequiredIfNotEquals(nameof(Repository), RepositoryType.PreInstalled)]
    [RegularExpression(@"^\d+(\.\d+)?$", ErrorMessage = "Major Version has to be in the format X, X.Y, or X.YZ")]
    public string? MajorVersion { get; set; }
    
    [JsonPropertyName("version")]
    [RequiredIfNotEquals(nameof(Repository), RepositoryType.PreInstalled)]
    [RegularExpression(@"^(\d+\.\d+\.\d+)|\(Latest on Official Repository\)$", ErrorMessage = "Version has to be in the format X.Y.Z or (Latest on Official Repository)")]
    public string? Version { get; set; }
    
    [JsonPropertyName("type")]
    [Required]
    public SoftwareType Type { get; set; }
    
    [JsonPropertyName("repository")]
    [Required]
    public RepositoryType Repository { get; set; }
    
    /// <summary>
    /// Used for display; Suricata with Version 7.0.3 gives "Suricata (7.0.3)", and a null Version
    /// gives "Suricata ()".
    /// </summary>
    public override string ToString()
    {
        return $"{Name} ({Version})";
    }
}
