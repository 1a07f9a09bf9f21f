/*
 * Whether a deployment relationship includes or excludes its target; zero names neither.
 */
namespace BrameRix.Models
{
    public enum DeploymentRelationshipType
    {
        Include = 1,
        Exclude = 2
    }
}
