/*
 * Request to add new hosts to a cluster under the configuration group given by ConfGroupId. The
 * optional SSH password and private key go with it, and this type checks neither.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using BrameRix.Dtos.HostDtos;
using BrameRix.Security.Validation;

namespace BrameRix.Dtos.ClusterDtos;

public class AddNewHostsToClusterDto
{
    [Required]
    [JsonPropertyName("confGroupId")]
    public long ConfGroupId { get; set; }

    [Required]
    [MinLength(1, ErrorMessage = "At least one host must be provided.")]
    [HasUniqueHosts]
    [JsonPropertyName("hosts")]
    public ICollection<HostInputDto> Hosts { get; set; } = null!;

    [JsonPropertyName("sshPassword")]
    public string? SSHPassword { get; set; }

    [JsonPropertyName("sshPrivateKey")]
    public string? SSHPrivateKey { get; set; }

    /// <summary>
    /// Defaults to true, so a request that omits the flag asks for a backup;
    /// AcknowledgeExistingInstallation defaults to false.
    /// </summary>
    [JsonPropertyName("backupExistingConfig")]
    public bool BackupExistingConfig { get; set; } = true;

    [JsonPropertyName("acknowledgeExistingInstallation")]
    public bool AcknowledgeExistingInstallation { get; set; }
}
