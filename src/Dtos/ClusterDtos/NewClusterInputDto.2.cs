/*
 * Input for creating a cluster: name, description, target software choices, a unique non-empty
 * host list, SSH port, user account and credentials, and per-software settings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using BrameRix.Dtos.HostDtos;
using BrameRix.Models;
using BrameRix.Security.Validation;

namespace BrameRix.Dtos.ClusterDtos;

public class NewClusterInputDto
{
    /// <summary>
    /// Not required; it stays 0 when omitted.
    /// </summary>
    [JsonPropertyName("id")]
    public Int64 Id { get; set; }

    [JsonPropertyName("name")]
    [Required]
    public string Name { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    /// <summary>
    /// [Required] rejects a null list but not an empty one.
    /// </summary>
    [JsonPropertyName("targetSoftwares")]
    [Required]
    public ICollection<TargetSoftwareInputDto>? TargetSoftwares { get; set; }

    [MinLength(1)]
    [Required]
    [HasUniqueHosts]
    [JsonPropertyName("hosts")]
    public ICollection<HostInputDto> Hosts { get; set; }

    /// <summary>
    /// Falls back to 22 when the request omits sshPort.
    /// </summary>
    [JsonPropertyName("sshPort")]
    public int SSHPort { get; set; } = 22;

    [JsonPropertyName("sshUserAccount")]
    [IsValidSshUserAccount]
    [Required]
    public string SSHUserAccount { get; set; }

    /// <summary>
    /// Neither the password nor the private key is required here; both stay null when omitted.
    /// </summary>
    [JsonPropertyName("sshPassword")]
    public string? SSHPassword { get; set; } = null;

    [JsonPropertyName("sshPrivateKey")]
    public string? SSHPrivateKey { get; set; } = null;

    /// <summary>
    /// Optional and carries no validation attributes on this property.
    /// </summary>
    [JsonPropertyName("targetSoftwareSettings")]
    public ICollection<TargetSoftwareSettings> TargetSoftwareSettings { get; set; }
}
