/*
 * A configuration group of a cluster: a set of hosts sharing one configuration, versioned as a
 * series of ConfSets. Deleting the cluster deletes its groups, and deleting a group deletes its
 * sets.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Models;

public class ConfGroup
{
    public long Id { get; set; }

    [Required]
    public string Name { get; set; } = null!;

    public string? Description { get; set; }

    public Cluster Cluster { get; set; } = null!;

    public ICollection<Host>? Hosts { get; set; }

    public ICollection<ConfSet>? ConfSets { get; set; }

    public ICollection<DeploymentTemplateConfGroupRelationship>? DeploymentTemplateConfGroupRelationships { get; set; }

    [DataType(DataType.DateTime)]
    public DateTime CreatedAt { get; set; }

    [DataType(DataType.DateTime)]
    public DateTime UpdatedAt { get; set; }
}
