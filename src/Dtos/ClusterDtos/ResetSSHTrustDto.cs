/*
 * Carries the hosts and the SSH login details used to set up SSH access to those hosts again.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using BrameRix.Dtos.HostDtos;
using BrameRix.Security.Validation;
using System.Text.Json.Serialization;

namespace BrameRix.Dtos.ClusterDtos;

public class ResetSSHTrustDto
{
    [Required]
    [MinLength(1, ErrorMessage = "At least one host must be provided.")]
    [HasUniqueHosts]
    [JsonPropertyName("hosts")]
    public ICollection<HostInputDto> Hosts { get; set; }

    [Required]
    [IsValidSshUserAccount]
    [JsonPropertyName("sshUserAccount")]
    public string SSHUserAccount { get; set; }

    /// <summary>
    /// No default applies here: an omitted port stays 0, which fails the inclusive range of 1 to
    /// 65535, while 22 passes.
    /// </summary>
    [Required]
    [Range(1, 65535)]
    [JsonPropertyName("sshPort")]
    public int SSHPort { get; set; }

    [JsonPropertyName("sshPassword")]
    public string? SSHPassword { get; set; }

    [JsonPropertyName("sshPrivateKey")]
    public string? SSHPrivateKey { get; set; }
}
