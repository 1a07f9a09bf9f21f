/*
 * Join row linking one deployment template to one configuration group, tagged with a
 * DeploymentRelationshipType for that link.
 */
namespace BrameRix.Models;

public class DeploymentTemplateConfGroupRelationship
{
    public long TemplateId { get; set; }
    public long ConfGroupId { get; set; }
    public DeploymentRelationshipType RelationshipType { get; set; }

    // Navigation properties
    public IdsRuleDeploymentTemplate Template { get; set; } = null!;
    public ConfGroup ConfGroup { get; set; } = null!;
}
