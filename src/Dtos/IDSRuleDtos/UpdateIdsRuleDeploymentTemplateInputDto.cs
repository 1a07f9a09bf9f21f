/*
 * Carries a partial update to an IDS rule deployment template: every member is nullable, so a
 * request may omit any of them. The four relationship collections list deployment links at
 * cluster, configuration group, host and instance level.
 */
using System.ComponentModel.DataAnnotations;
using BrameRix.Models;

namespace BrameRix.Dtos.IDSRuleDtos;

public class UpdateIdsRuleDeploymentTemplateInputDto
{
    /// <summary>
    /// MaxLength checks only non-null strings, so a null Name or Description passes.
    /// </summary>
    [MaxLength(255)]
    public string? Name { get; set; }
    [MaxLength(1000)]
    public string? Description { get; set; }
    public NewClusterDeploymentPolicy? NewClusterPolicy { get; set; }
    public NewResourceDeploymentPolicy? NewResourcePolicy { get; set; }

    public ICollection<BaseDeploymentRelationshipDto>? ClusterRelationships { get; set; }
    public ICollection<BaseDeploymentRelationshipDto>? ConfGroupRelationships { get; set; }
    public ICollection<BaseDeploymentRelationshipDto>? HostRelationships { get; set; }
    public ICollection<BaseDeploymentRelationshipDto>? InstanceRelationships { get; set; }
}
