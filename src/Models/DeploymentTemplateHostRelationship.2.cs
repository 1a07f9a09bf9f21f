namespace BrameRix.Models
{
    /// <summary>
    /// Represents an association between a deployment template and a host.
    /// </summary>
    public class DeploymentTemplateHostRelationship
    {
        /// <summary>
        /// The ID of the deployment template.
        /// </summary>
        public long TemplateId { get; set; } = default!;

        /// <summary>
        /// The ID of the host.
        /// </summary>
        public long HostId { get; set; } = default!;

        /// <summary>
        /// How the host is associated to the template.
        /// </summary>
        public DeploymentRelationshipType RelationshipType { get; set; }

        /// <summary>
        /// The template this relationship refers to.
        /// </summary>
        public IdsRuleDeploymentTemplate Template { get; set; } = default!;

        /// <summary>
        /// The host this relationship refers to.
        /// </summary>
        public Host Host { get; set; } = default!;
    }
}
