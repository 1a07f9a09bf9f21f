/*
 * Marks a deployment relationship as Include (1) or Exclude (2).
 */
namespace BrameRix.Models
{
    public enum DeploymentRelationshipType
    {
        Include = 1,
        Exclude = 2
    }
}
