/*
 * Maps an IDS rule deployment template, with its links to clusters, conf groups, hosts and
 * instances, into an output DTO. Each relationship kind has its own ToDto that copies the foreign
 * key and relationship type. It then walks the loaded navigation chain up toward the cluster to
 * fill display names and parent ids. The template mapper runs each relationship list through these
 * and adds an optional usage count from the caller.
 */
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Models;

namespace BrameRix.Infrastructure.Extensions.DtoMapping;

public static class DeploymentTemplateMappingExtensions
{
    /// <summary>
    /// usageCount is not derived from the template: it is passed straight through and stays null
    /// when omitted.
    /// </summary>
    public static IdsRuleDeploymentTemplateOutputDto ToDto(this IdsRuleDeploymentTemplate deploymentTemplate, long? usageCount = null)
    {
        return new IdsRuleDeploymentTemplateOutputDto
        {
            Id = deploymentTemplate.Id,
            Name = deploymentTemplate.Name,
            Description = deploymentTemplate.Description,
            ClusterRelationships = deploymentTemplate.Clusters
                ?.Select(r => r.ToDto())
                .ToList() ?? new List<ClusterDeploymentRelationshipDto>(),
            ConfGroupRelationships = deploymentTemplate.ConfGroups
                ?.Select(r => r.ToDto())
                .ToList() ?? new List<ConfGroupDeploymentRelationshipDto>(),
            HostRelationships = deploymentTemplate.Hosts
                ?.Select(r => r.ToDto())
                .ToList() ?? new List<HostDeploymentRelationshipDto>(),
            InstanceRelationships = deploymentTemplate.Instances
                ?.Select(r => r.ToDto())
                .ToList() ?? new List<InstanceDeploymentRelationshipDto>(),
            NewClusterPolicy = deploymentTemplate.NewClusterPolicy,
            NewResourcePolicy = deploymentTemplate.NewResourcePolicy,
            UsageCount = usageCount,
            CreatedBy = deploymentTemplate.CreatedBy,
            CreatedAt = deploymentTemplate.CreatedAt,
            UpdatedAt = deploymentTemplate.UpdatedAt
        };
    }

    public static ClusterDeploymentRelationshipDto ToDto(this DeploymentTemplateClusterRelationship relationship)
    {
        return new ClusterDeploymentRelationshipDto
        {
            ResourceId = relationship.ClusterId,
            RelationshipType = relationship.RelationshipType,
            ClusterName = relationship.Cluster?.Name
        };
    }

    public static ConfGroupDeploymentRelationshipDto ToDto(this DeploymentTemplateConfGroupRelationship relationship)
    {
        return new ConfGroupDeploymentRelationshipDto
        {
            ResourceId = relationship.ConfGroupId,
            RelationshipType = relationship.RelationshipType,
            ConfGroupName = relationship.ConfGroup?.Name,
            ClusterId = relationship.ConfGroup?.Cluster?.Id ?? 0,
            ClusterName = relationship.ConfGroup?.Cluster?.Name
        };
    }

    public static HostDeploymentRelationshipDto ToDto(this DeploymentTemplateHostRelationship relationship)
    {
        return new HostDeploymentRelationshipDto
        {
            ResourceId = relationship.HostId,
            RelationshipType = relationship.RelationshipType,
            HostFQDN = relationship.Host?.FQDN,
            ConfGroupId = relationship.Host?.ConfGroup?.Id ?? 0,
            ConfGroupName = relationship.Host?.ConfGroup?.Name,
            ClusterId = relationship.Host?.ConfGroup?.Cluster?.Id ?? 0,
            ClusterName = relationship.Host?.ConfGroup?.Cluster?.Name
        };
    }

    /// <summary>
    /// Instances sit one level deeper, so the chain runs from instance to host to conf group to
    /// cluster, with the same 0 and null fallbacks at each step.
    /// </summary>
    public static InstanceDeploymentRelationshipDto ToDto(this DeploymentTemplateInstanceRelationship relationship)
    {
        return new InstanceDeploymentRelationshipDto
        {
            ResourceId = relationship.InstanceId,
            RelationshipType = relationship.RelationshipType,
            InstanceName = relationship.Instance?.Name,
            TargetSoftwareName = relationship.Instance?.TargetSoftwareName,
            HostId = relationship.Instance?.Host?.Id ?? 0,
            HostFQDN = relationship.Instance?.Host?.FQDN,
            ConfGroupId = relationship.Instance?.Host?.ConfGroup?.Id ?? 0,
            ConfGroupName = relationship.Instance?.Host?.ConfGroup?.Name,
            ClusterId = relationship.Instance?.Host?.ConfGroup?.Cluster?.Id ?? 0,
            ClusterName = relationship.Instance?.Host?.ConfGroup?.Cluster?.Name
        };
    }
}
