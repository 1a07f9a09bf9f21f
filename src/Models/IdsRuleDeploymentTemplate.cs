/*
 * Describes a named deployment template: policies for new clusters and resources, join collections
 * that tie it to clusters, configuration groups, hosts and instances, and the rules and feeds that
 * reference it.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Models;

public class IdsRuleDeploymentTemplate
{
    public long Id { get; set; }

    [Required, MaxLength(255)]
    public string Name { get; set; } = null!;

    [MaxLength(1000)]
    public string? Description { get; set; }

    /// <summary>
    /// Both policies are required enums, so every template states how newly added clusters and
    /// resources are handled.
    /// </summary>
    [Required]
    public NewClusterDeploymentPolicy NewClusterPolicy { get; set; }

    [Required]
    public NewResourceDeploymentPolicy NewResourcePolicy { get; set; }

    /// <summary>
    /// Each link goes through a join entity that carries its own relationship type, not a plain
    /// many-to-many collection.
    /// </summary>
    public ICollection<DeploymentTemplateClusterRelationship>? Clusters { get; set; }
    public ICollection<DeploymentTemplateConfGroupRelationship>? ConfGroups { get; set; }
    public ICollection<DeploymentTemplateHostRelationship>? Hosts { get; set; }
    public ICollection<DeploymentTemplateInstanceRelationship>? Instances { get; set; }
    public ICollection<IDSRule>? Rules { get; set; }
    public ICollection<Feed>? Feeds { get; set; }

    [Required, MaxLength(255)]
    public string CreatedBy { get; set; } = null!;

    [Required]
    public DateTime CreatedAt { get; set; }

    [Required]
    public DateTime UpdatedAt { get; set; }
}
