/*
 * An IDS rule deployment template as returned to clients, with its policies, relationships typed
 * per resource kind, usage count and audit fields.
 */
using BrameRix.Models;
 
namespace BrameRix.Dtos.IDSRuleDtos
{
    public class IdsRuleDeploymentTemplateOutputDto
    {
        public long Id { get; set; }
        public string? Name { get; set; }
        public string? Description { get; set; }
        
        public NewClusterDeploymentPolicy NewClusterPolicy { get; set; }
        public NewResourceDeploymentPolicy NewResourcePolicy { get; set; }
        
        /// <summary>
        /// The create and update requests use BaseDeploymentRelationshipDto for every list, while
        /// each list here has its own relationship type.
        /// </summary>
        public ICollection<ClusterDeploymentRelationshipDto>? ClusterRelationships { get; set; }
        public ICollection<ConfGroupDeploymentRelationshipDto>? ConfGroupRelationships { get; set; }
        public ICollection<HostDeploymentRelationshipDto>? HostRelationships { get; set; }
        public ICollection<InstanceDeploymentRelationshipDto>? InstanceRelationships { get; set; }
        
        public long? UsageCount { get; set; } // Number of rules using this template

        /// <summary>
        /// Nullable, so a template can be returned without an author.
        /// </summary>
        public string? CreatedBy { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }
}
