/*
 * Request to add a target software package to a cluster. It names the software, its major version
 * and exact version, the package type, the repository and an optional configuration profile.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace BrameRix.Dtos.ClusterDtos;

public class AddTargetSoftwareInputDto
{
    [Required]
    [RegularExpression("^Suricata|Filebeat$", ErrorMessage = "Unsupported Target Software")]
    [JsonPropertyName("name")]
    public string Name { get; set; } = null!;
    /// <summary>
    /// For example, "7", "7.0" and "10.25" pass. "7.0.1" fails because only one dot-separated part
    /// may follow the first number.
    /// </summary>
    [Required]
    [RegularExpression(@"^\d+(\.\d+)?$", ErrorMessage = "Major Version has to be in the format X, X.Y, or X.YZ")]
    [JsonPropertyName("majorVersion")]
    public string MajorVersion { get; set; } = null!;
    // format would be Major.Minor.Bugfix or Major.x
    [Required]
    [RegularExpression("^(\\d+\\.\\d+\\.\\d+)|(\\d+\\.x)$", ErrorMessage = "Version has to be in the format X.Y.Z or Major.x")]
    [JsonPropertyName("version")]
    public string Version { get; set; } = null!;
    [Required]
    [JsonPropertyName("type")]
    public SoftwareType Type { get; set; }
    [Required]
    [JsonPropertyName("repository")]
    public RepositoryType Repository { get; set; }
    /// <summary>
    /// Optional; when present, its Id must be at least 1 under the reference type's own range rule.
    /// </summary>
    [JsonPropertyName("configurationProfile")]
    public ConfigurationProfileReferenceInputDto? ConfigurationProfile { get; set; }

    /// <summary>
    /// Yields text such as "Suricata (7.0.3)".
    /// </summary>
    public override string ToString()
    {
        return $"{this.Name} ({this.Version})";
    }
}
