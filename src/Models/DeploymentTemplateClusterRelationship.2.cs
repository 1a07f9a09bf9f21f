namespace BrameRix.Models
{
    /// <summary>
    /// Represents an association between a deployment template and a cluster.
    /// </summary>
    public class DeploymentTemplateClusterRelationship
    {
        /// <summary>
        /// The ID of the deployment template.
        /// </summary>
        public long TemplateId { get; set; } = default!;

        /// <summary>
        /// The ID of the cluster.
        /// </summary>
        public long ClusterId { get; set; } = default!;

        /// <summary>
        /// How the cluster is associated to the template.
        /// </summary>
        public DeploymentRelationshipType RelationshipType { get; set; }

        /// <summary>
        /// The template this relationship refers to.
        /// </summary>
        public IdsRuleDeploymentTemplate Template { get; set; } = default!;

        /// <summary>
        /// The cluster this relationship refers to.
        /// </summary>
        public Cluster Cluster { get; set; } = default!;
    }
}
