namespace BrameRix.Models
{
    /// <summary>
    /// Represents an association between a deployment template and a instance.
    /// </summary>
    public class DeploymentTemplateInstanceRelationship
    {
        /// <summary>
        /// The ID of the deployment template.
        /// </summary>
        public long TemplateId { get; set; } = default!;

        /// <summary>
        /// The ID of the instance.
        /// </summary>
        public long InstanceId { get; set; } = default!;

        /// <summary>
        /// How the instance is associated to the template.
        /// </summary>
        public DeploymentRelationshipType RelationshipType { get; set; }

        /// <summary>
        /// The template this relationship refers to.
        /// </summary>
        public IdsRuleDeploymentTemplate Template { get; set; } = default!;

        /// <summary>
        /// The instance this relationship refers to.
        /// </summary>
        public HostServiceInstance Instance { get; set; } = default!;
    }
}
