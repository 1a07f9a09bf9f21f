/*
 * Describes a request to create a cluster: its name, deployment type, capabilities, target
 * software with its settings, the hosts, and the SSH credentials used to reach them. Data
 * annotations check the request, and several of them depend on DeploymentType and DeploymentStage.
 * DeploymentStage is never bound from JSON, so it keeps its default value unless code sets it.
 * NewClusterSettingsInputDto nests optional rules management settings.
 */
using BrameRix.Models;
using System.ComponentModel.DataAnnotations;
using BrameRix.Security.Validation;
using System.Collections.Generic;
using BrameRix.Dtos.HostDtos;
using System.Text.Json.Serialization;

namespace BrameRix.Dtos.ClusterDtos;

public class NewClusterInputDto
{
    [JsonPropertyName("id")]
    public long Id { get; set; }

    [JsonPropertyName("name")]
    [Required]
    public string Name { get; set; }
    
    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("deploymentType")]
    [Required]
    public DeploymentType DeploymentType { get; set; }

    /// <summary>
    /// The RequiredWhen arguments tie this to two pairs: DeploymentType Existing and
    /// DeploymentStage Deployment.
    /// </summary>
    [JsonPropertyName("capabilities")]
    [RequiredWhen("DeploymentType", DeploymentType.Existing, nameof(DeploymentStage), DeploymentStage.Deployment)]
    public ClusterCapabilitiesInputDto? Capabilities { get; set; }
    
    [JsonPropertyName("backupExistingConfig")]
    public bool BackupExistingConfig { get; set; }
    
    [JsonPropertyName("acknowledgeExistingInstallation")]
    public bool AcknowledgeExistingInstallation { get; set; }
    
    [JsonPropertyName("settings")]
    public NewClusterSettingsInputDto? Settings { get; set; }

    [JsonPropertyName("targetSoftwares")]
    [Required]
    public ICollection<TargetSoftwareInputDto> TargetSoftwares { get; set; }
    
    /// <summary>
    /// MinLength(1) rejects an empty list, and a null list fails Required instead.
    /// </summary>
    [JsonPropertyName("hosts")]
    [Required]
    [MinLength(1, ErrorMessage = "At least one host must be provided.")]
    [HasUniqueHosts]
    public ICollection<HostInputDto> Hosts { get; set; }

    [JsonPropertyName("sshUserAccount")]
    [Required]
    [IsValidSshUserAccount]
    public string SSHUserAccount { get; set; }

    /// <summary>
    /// Defaults to 22 when the key is absent.
    /// </summary>
    [JsonPropertyName("sshPort")]
    public int SSHPort { get; set; } = 22;

    [JsonPropertyName("sshPassword")]
    public string? SSHPassword { get; set; }

    [JsonPropertyName("sshPrivateKey")]
    public string? SSHPrivateKey { get; set; }
    
    /// <summary>
    /// Carries two RequiredWhen rules: one for Fresh deployments, and one for Existing deployments
    /// that also names ConfigurationManagement set to true.
    /// </summary>
    [RequiredWhen("DeploymentType", DeploymentType.Fresh, nameof(DeploymentStage), DeploymentStage.Deployment)]
    [RequiredWhen("DeploymentType", DeploymentType.Existing,
        nameof(DeploymentStage), DeploymentStage.Deployment,
        nameof(ClusterCapabilitiesInputDto.ConfigurationManagement), true)]
    [JsonPropertyName("targetSoftwareSettings")]
    public ICollection<TargetSoftwareSettings> TargetSoftwareSettings { get; set; }

    [JsonIgnore]
    public DeploymentStage DeploymentStage { get; set; }
}

public class NewClusterSettingsInputDto
{
    public RulesManagementSettingsInputDto? RulesManagement { get; set; }
}
