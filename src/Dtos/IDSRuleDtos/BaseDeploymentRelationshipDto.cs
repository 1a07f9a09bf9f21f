/*
 * Describes where a resource sits in a deployment hierarchy of cluster, configuration group, host
 * and instance. Each subclass adds the ids and names of every level above its own, so an instance
 * record already carries its host, configuration group and cluster without further lookups. The
 * base class keeps only the resource id and the relationship type shared by all four.
 */
using BrameRix.Models;

namespace BrameRix.Dtos.IDSRuleDtos;

public class BaseDeploymentRelationshipDto
{
    public long ResourceId { get; set; }
    public DeploymentRelationshipType RelationshipType { get; set; }
}

public class ClusterDeploymentRelationshipDto : BaseDeploymentRelationshipDto
{
    public string ClusterName { get; set; } = null!;
}

public class ConfGroupDeploymentRelationshipDto : BaseDeploymentRelationshipDto
{
    public string ConfGroupName { get; set; } = null!;
    public long ClusterId { get; set; }
    public string ClusterName { get; set; } = null!;
}

public class HostDeploymentRelationshipDto : BaseDeploymentRelationshipDto
{
    public string HostFQDN { get; set; } = null!;
    public long ConfGroupId { get; set; }
    public string ConfGroupName { get; set; } = null!;
    public long ClusterId { get; set; }
    public string ClusterName { get; set; } = null!;
}

/// <summary>
/// Deepest level of the chain; it repeats every ancestor's id and name besides its own instance and
/// software names.
/// </summary>
public class InstanceDeploymentRelationshipDto : BaseDeploymentRelationshipDto
{
    public string InstanceName { get; set; } = null!;
    public string TargetSoftwareName { get; set; } = null!;
    public long HostId { get; set; }
    public string HostFQDN { get; set; } = null!;
    public long ConfGroupId { get; set; }
    public string ConfGroupName { get; set; } = null!;
    public long ClusterId { get; set; }
    public string ClusterName { get; set; } = null!;
}
