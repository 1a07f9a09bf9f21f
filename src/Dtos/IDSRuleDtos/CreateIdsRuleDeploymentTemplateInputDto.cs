/*
 * Request body for creating an IDS rule deployment template: a required name up to 255 characters,
 * an optional description up to 1000, policies for new clusters and new resources, and optional
 * relationship lists for clusters, conf groups, hosts and instances.
 */
using BrameRix.Models;
using BrameRix.Security.Validation;
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Dtos.IDSRuleDtos
{
    public class CreateIdsRuleDeploymentTemplateInputDto
    {
        [Required]
        [MaxLength(255)]
        public string Name { get; set; }

        [MaxLength(1000)]
        public string? Description { get; set; }

        [Required]
        [RequiredEnumField]
        public NewClusterDeploymentPolicy NewClusterPolicy { get; set; }

        [Required]
        [RequiredEnumField]
        public NewResourceDeploymentPolicy NewResourcePolicy { get; set; }

        public ICollection<BaseDeploymentRelationshipDto>? ClusterRelationships { get; set; }
        public ICollection<BaseDeploymentRelationshipDto>? ConfGroupRelationships { get; set; }
        public ICollection<BaseDeploymentRelationshipDto>? HostRelationships { get; set; }
        public ICollection<BaseDeploymentRelationshipDto>? InstanceRelationships { get; set; }
    }
}
