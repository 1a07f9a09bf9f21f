/*
 * Turns a rule deployment template and its four kinds of target links (clusters, configuration
 * groups, hosts, instances) into output objects for the web interface. The template mapping calls
 * the per-link overloads, which are chosen by the link's type. Each link flattens the chain of
 * parents above its target into names and ids. Missing navigation data never throws: absent
 * collections become empty lists, absent names become null and absent ids become 0. The result
 * therefore depends on which related records were loaded with the query.
 */
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Models;

namespace BrameRix.Infrastructure.Extensions.DtoMapping;

public static class DeploymentTemplateMappingExtensions
{
    /// <summary>
    /// usageCount is only what the caller supplies. When it is omitted the output carries null, not
    /// 0, so a caller that skips counting does not report the template as unused.
    /// </summary>
    public static IdsRuleDeploymentTemplateOutputDto ToDto(this IdsRuleDeploymentTemplate deploymentTemplate,
        long? usageCount = null) => new IdsRuleDeploymentTemplateOutputDto
    {
        Id = deploymentTemplate.Id,
        Name = deploymentTemplate.Name,
        Description = deploymentTemplate.Description,

        NewClusterPolicy = deploymentTemplate.NewClusterPolicy,
        NewResourcePolicy = deploymentTemplate.NewResourcePolicy,

        ClusterRelationships =
            deploymentTemplate.Clusters?.Select(r => r.ToDto()).ToList() ?? [],
        ConfGroupRelationships =
            deploymentTemplate.ConfGroups?.Select(r => r.ToDto()).ToList() ?? [],
        HostRelationships =
            deploymentTemplate.Hosts?.Select(r => r.ToDto()).ToList() ?? [],
        InstanceRelationships =
            deploymentTemplate.Instances?.Select(r => r.ToDto()).ToList() ?? [],

        UsageCount = usageCount,

        CreatedBy = deploymentTemplate.CreatedBy,
        CreatedAt = deploymentTemplate.CreatedAt,
        UpdatedAt = deploymentTemplate.UpdatedAt
    };

    /// <summary>
    /// ResourceId comes from the stored foreign key, so it is set even when the Cluster navigation
    /// was not loaded; only ClusterName turns null then.
    /// </summary>
    public static ClusterDeploymentRelationshipDto ToDto(
        this DeploymentTemplateClusterRelationship relationship) => new ClusterDeploymentRelationshipDto
    {
        ResourceId = relationship.ClusterId,
        RelationshipType = relationship.RelationshipType,
        ClusterName = relationship.Cluster?.Name
    };

    public static ConfGroupDeploymentRelationshipDto ToDto(
        this DeploymentTemplateConfGroupRelationship relationship) => new ConfGroupDeploymentRelationshipDto
    {
        ResourceId = relationship.ConfGroupId,
        RelationshipType = relationship.RelationshipType,
        ConfGroupName = relationship.ConfGroup?.Name,
        ClusterId = relationship.ConfGroup?.Cluster?.Id ?? 0,
        ClusterName = relationship.ConfGroup?.Cluster?.Name
    };

    /// <summary>
    /// Walks from the host to its configuration group and then to that group's cluster. A break
    /// anywhere, for example a host loaded without its group, leaves both the group and cluster ids
    /// at 0 and their names null.
    /// </summary>
    public static HostDeploymentRelationshipDto ToDto(
        this DeploymentTemplateHostRelationship relationship) => new HostDeploymentRelationshipDto
    {
        ResourceId = relationship.HostId,
        RelationshipType = relationship.RelationshipType,
        HostFQDN = relationship.Host?.FQDN,
        ConfGroupId = relationship.Host?.ConfGroup?.Id ?? 0,
        ConfGroupName = relationship.Host?.ConfGroup?.Name,
        ClusterId = relationship.Host?.ConfGroup?.Cluster?.Id ?? 0,
        ClusterName = relationship.Host?.ConfGroup?.Cluster?.Name
    };

    /// <summary>
    /// Same pattern one level deeper. Each id or name comes from its own null-conditional chain, so
    /// a loaded instance with no host still yields its name and software name.
    /// </summary>
    public static InstanceDeploymentRelationshipDto ToDto(
        this DeploymentTemplateInstanceRelationship relationship) => new InstanceDeploymentRelationshipDto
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
