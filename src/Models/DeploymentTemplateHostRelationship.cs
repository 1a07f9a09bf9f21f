/*
 * Join row linking one deployment template to one host, tagged with a DeploymentRelationshipType
 * for that pairing.
 */
namespace BrameRix.Models;

public class DeploymentTemplateHostRelationship
{
    public long TemplateId { get; set; }
    public long HostId { get; set; }
    public DeploymentRelationshipType RelationshipType { get; set; }

    // Navigation properties
    public IdsRuleDeploymentTemplate Template { get; set; } = null!;
    public Host Host { get; set; } = null!;
}
