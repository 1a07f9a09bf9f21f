/*
 * One target software choice: a name, a major version, an exact version, a software type and a
 * repository type.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace BrameRix.Dtos.ClusterDtos;

public class TargetSoftwareInputDto
{
    [Required]
    [RegularExpression("^Suricata|Filebeat$", ErrorMessage = "Unsupported Target Software")]
    [JsonPropertyName("name")]
    public string Name { get; set; }

    [Required]
    [RegularExpression(@"^\d+(\.\d+)?$", ErrorMessage = "Major Version has to be in the format X, X.Y, or X.YZ")]
    [JsonPropertyName("majorVersion")]
    public string MajorVersion { get; set; }

    [Required]
    [RegularExpression(@"^(\d+\.\d+\.\d+)|\(Latest on Official Repository\)$", ErrorMessage = "Version has to be in the format X.Y.Z or (Latest on Official Repository)")]
    [JsonPropertyName("version")]
    public string Version { get; set; }

    [Required]
    [JsonPropertyName("type")]
    public SoftwareType Type { get; set; }

    [Required]
    [JsonPropertyName("repository")]
    public RepositoryType Repository { get; set; }

    /// <summary>
    /// Produces a label such as "Suricata (7.0.2)".
    /// </summary>
    public override string ToString()
    {
        return $"{Name} ({Version})";
    }
}
