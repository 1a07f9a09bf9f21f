/*
 * Join row linking one deployment template to one host service instance, tagged with a
 * DeploymentRelationshipType for that link.
 */
namespace BrameRix.Models;

public class DeploymentTemplateInstanceRelationship
{
    public long TemplateId { get; set; }
    public long InstanceId { get; set; }
    public DeploymentRelationshipType RelationshipType { get; set; }

    // Navigation properties
    public IdsRuleDeploymentTemplate Template { get; set; } = null!;
    public HostServiceInstance Instance { get; set; } = null!;
}
