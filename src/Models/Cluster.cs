/*
 * A managed sensor cluster: its name, deployment type, capability switches and settings, the target
 * softwares it runs, the configuration profiles linked to it, its configuration groups (which hold
 * the hosts) and the SSH access data used to reach the hosts. The SSH private key path is a shadow
 * column declared in BrameRixContext, so it has no property here. Health checks over the hosts live
 * in ClusterMappingExtensions.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Models;

public class Cluster
{
    public long Id { get; set; }

    [Required]
    public string Name { get; set; } = null!;

    public string? Description { get; set; }

    public DeploymentType DeploymentType { get; set; }

    /// <summary>
    /// Stored as JSON text. A null value means the cluster predates capabilities; callers treat it
    /// as "no restriction".
    /// </summary>
    public ClusterCapabilities? Capabilities { get; set; }

    /// <summary>
    /// Stored as JSON text; ToDto falls back to a new ClusterSettings when this is null.
    /// </summary>
    public ClusterSettings? Settings { get; set; }

    /// <summary>
    /// The whole list is one JSON column, compared by its serialized text.
    /// </summary>
    public ICollection<TargetSoftware>? TargetSoftwares { get; set; }

    public ICollection<ConfigurationProfile>? ConfigurationProfiles { get; set; }

    public ICollection<ConfGroup>? ConfGroups { get; set; }

    [Required]
    public string SSHUserAccount { get; set; } = null!;

    public int SSHPort { get; set; } = 22;

    /// <summary>
    /// Both keys are kept encrypted with IEncryptionService.Encrypt.
    /// </summary>
    public string? EncryptedPrivateKey { get; set; }

    public string? EncryptedPublicKey { get; set; }

    public ICollection<DeploymentTemplateClusterRelationship>? DeploymentTemplateClusterRelationships { get; set; }

    [DataType(DataType.DateTime)]
    public DateTime CreatedAt { get; set; }

    [DataType(DataType.DateTime)]
    public DateTime UpdatedAt { get; set; }
}
