using System.ComponentModel.DataAnnotations;

namespace BrameRix.Models
{
    public class IdsRuleDeploymentTemplate
    {
        public long Id { get; set; } = default!;

        /// <summary>
        /// The human-readable name of this deployment template.
        /// </summary>
        [Required, MaxLength(255)]
        public string Name { get; set; } = default!;

        /// <summary>
        /// The human-readable description of this deployment template.
        /// </summary>
        [MaxLength(1000)]
        public string? Description { get; set; }

        /// <summary>
        /// For a given rule, this determines which new consumers (<see cref="Cluster"/>) will be added.
        /// </summary>
        [Required]
        public NewClusterDeploymentPolicy NewClusterPolicy { get; set; }

        /// <summary>
        /// For a given rule, this determines which new sub-consumers (<see cref="ConfGroup"/>, <see cref="Host"/> and <see cref="HostServiceInstance"/>) for a given consumer (<see cref="Cluster"/>) will be added.
        /// </summary>
        [Required]
        public NewResourceDeploymentPolicy NewResourcePolicy { get; set; }

        /// <summary>
        /// Cluster components (<see cref="Cluster"/> instances) that should apply this rule.
        /// </summary>
        public ICollection<DeploymentTemplateClusterRelationship> Clusters { get; set; } = default!;

        /// <summary>
        /// Configuration groups (<see cref="ConfGroup"/> instances) that should apply this rule.
        /// </summary>
        public ICollection<DeploymentTemplateConfGroupRelationship> ConfGroups { get; set; } = default!;

        /// <summary>
        /// Hosts (<see cref="Host"/> instances) that should apply this rule.
        /// </summary>
        public ICollection<DeploymentTemplateHostRelationship> Hosts { get; set; } = default!;

        /// <summary>
        /// Instances (<see cref="HostServiceInstance"/> instances) that should apply this rule.
        /// </summary>
        public ICollection<DeploymentTemplateInstanceRelationship> Instances { get; set; } = default!;

        /// <summary>
        /// The rules that are using this template.
        /// </summary>
        public ICollection<IDSRule> Rules { get; set; } = default!;

        /// <summary>
        /// The feeds that are using this template.
        /// </summary>
        public ICollection<Feed> Feeds { get; set; } = default!;

        [Required, MaxLength(255)]
        public string CreatedBy { get; set; } = default!;

        [Required]
        public DateTime CreatedAt { get; set; }

        [Required]
        public DateTime UpdatedAt { get; set; }
    }
}
