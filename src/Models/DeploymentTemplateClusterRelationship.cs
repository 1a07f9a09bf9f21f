/*
 * Join row linking one deployment template to one cluster, tagged with a
 * DeploymentRelationshipType.
 */
namespace BrameRix.Models;

public class DeploymentTemplateClusterRelationship
{
    public long TemplateId { get; set; }
    public long ClusterId { get; set; }
    public DeploymentRelationshipType RelationshipType { get; set; }

    // Navigation properties
    public IdsRuleDeploymentTemplate Template { get; set; } = null!;
    /// <summary>
    /// Initialised with null! because the value is filled in when the row is loaded.
    /// </summary>
    public Cluster Cluster { get; set; } = null!;
}
