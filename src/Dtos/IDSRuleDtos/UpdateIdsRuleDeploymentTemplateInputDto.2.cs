/*
 * Update request for an IDS rule deployment template: every member is nullable and none is
 * required, so a request can carry any subset of name, description, policies and relationship
 * lists.
 */
using BrameRix.Models;
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Dtos.IDSRuleDtos
{
    public class UpdateIdsRuleDeploymentTemplateInputDto
    {
        /// <summary>
        /// MaxLength ignores null, so the limits apply only to values that are sent.
        /// </summary>
        [MaxLength(255)]
        public string? Name { get; set; }

        [MaxLength(1000)]
        public string? Description { get; set; }

        // Deployment Policies - can be updated
        public NewClusterDeploymentPolicy? NewClusterPolicy { get; set; }
        public NewResourceDeploymentPolicy? NewResourcePolicy { get; set; }

        // Relationship lists - can be updated
        public ICollection<BaseDeploymentRelationshipDto>? ClusterRelationships { get; set; }
        public ICollection<BaseDeploymentRelationshipDto>? ConfGroupRelationships { get; set; }
        public ICollection<BaseDeploymentRelationshipDto>? HostRelationships { get; set; }
        public ICollection<BaseDeploymentRelationshipDto>? InstanceRelationships { get; set; }
    }
}
