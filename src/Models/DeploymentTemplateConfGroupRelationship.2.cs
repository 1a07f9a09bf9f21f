namespace BrameRix.Models
{
    /// <summary>
    /// Represents an association between a deployment template and a configuration group.
    /// </summary>
    public class DeploymentTemplateConfGroupRelationship
    {
        /// <summary>
        /// The ID of the deployment template.
        /// </summary>
        public long TemplateId { get; set; } = default!;

        /// <summary>
        /// The ID of the configuration group.
        /// </summary>
        public long ConfGroupId { get; set; } = default!;

        /// <summary>
        /// How the configuration group is associated to the template.
        /// </summary>
        public DeploymentRelationshipType RelationshipType { get; set; }

        /// <summary>
        /// The template this relationship refers to.
        /// </summary>
        public IdsRuleDeploymentTemplate Template { get; set; } = default!;

        /// <summary>
        /// The configuration group this relationship refers to.
        /// </summary>
        public ConfGroup ConfGroup { get; set; } = default!;
    }
}
