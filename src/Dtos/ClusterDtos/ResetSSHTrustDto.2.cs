/*
 * Input to reset SSH trust on a unique, non-empty list of hosts, using a validated user account, a
 * port and an optional password or private key.
 */
using BrameRix.Dtos.HostDtos;
using BrameRix.Security.Validation;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace BrameRix.Dtos.ClusterDtos;

public class ResetSSHTrustDto
{
    [MinLength(1)]
    [Required]
    [HasUniqueHosts]
    [JsonPropertyName("hosts")]
    public ICollection<HostInputDto> Hosts { get; set; }

    [JsonPropertyName("sshUserAccount")]
    [Required]
    [IsValidSshUserAccount]
    public string SSHUserAccount { get; set; }

    /// <summary>
    /// The port must be within 1 to 65535, so 22 passes and 0 or 70000 fail.
    /// </summary>
    [JsonPropertyName("sshPort")]
    [Required]
    [Range(1, 65535)]
    public int SSHPort { get; set; }

    /// <summary>
    /// Both credentials are optional here; neither validation requires one of them.
    /// </summary>
    [JsonPropertyName("sshPassword")]
    public string? SSHPassword { get; set; } = null;

    [JsonPropertyName("sshPrivateKey")]
    public string? SSHPrivateKey { get; set; } = null;
}
