/*
 * Validates one service instance configured for a host: a short name, the target software and its
 * type, the interfaces it uses, and its paths and service name, each capped in length.
 */
using System.ComponentModel.DataAnnotations;
using BrameRix.Dtos.ClusterDtos;
using System.Text.Json.Serialization;
using static System.Net.WebRequestMethods;

namespace BrameRix.Dtos.HostDtos;

public class HostServiceInstanceInputDto
{
    public long Id { get; set; }   
    /// <summary>
    /// At most 25 characters of letters, digits, _ and -. Both checks skip null, so a missing name
    /// passes.
    /// </summary>
    [StringLength(25, ErrorMessage = "Instance name cannot exceed 25 characters.")]
    [RegularExpression("^[a-zA-Z0-9_-]+$", ErrorMessage = "Instance name may only contain letters, numbers, dashes and underscores.")]
    public string? Name { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// Alternation binds loosest, so this reads as ^Suricata or Filebeat$.
    /// RegularExpressionAttribute requires the match to cover the whole value, so only the exact,
    /// case-sensitive strings Suricata and Filebeat pass.
    /// </summary>
    [RegularExpression("^Suricata|Filebeat$", ErrorMessage = "Unsupported Target Software")]
    public string TargetSoftwareName { get; set; }
    public SoftwareType TargetSoftwareType { get; set; }
    public ICollection<HostInterfaceInputDto>? Interfaces { get; set; }    

    /// <summary>
    /// Each path below is limited to 512 characters and has no other format check.
    /// </summary>
    [JsonPropertyName("binaryPath")]
    [StringLength(512)]
    public string? BinaryPath { get; set; }

    [JsonPropertyName("configPath")]
    [StringLength(512)]
    public string? ConfigPath { get; set; }

    [JsonPropertyName("rulesDir")]
    [StringLength(512)]
    public string? RulesDir { get; set; }

    [JsonPropertyName("logDir")]
    [StringLength(512)]
    public string? LogDir { get; set; }

    [JsonPropertyName("socketPath")]
    [StringLength(512)]
    public string? SocketPath { get; set; }

    [JsonPropertyName("serviceName")]
    [StringLength(255)]
    public string? ServiceName { get; set; }
}
