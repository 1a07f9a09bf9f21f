/*
 * Deployment state for new resources; Inherit is 1, pushing the other three to 2 through 4.
 */
namespace BrameRix.Models
{
    public enum NewResourceDeploymentPolicy
    {
        Inherit = 1,
        Deployed = 2,
        NotDeployed = 3,
        Unconfigured = 4
    }
}
