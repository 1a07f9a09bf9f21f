/*
 * Adds Inherit at one, so Deployed is 2 here but 1 in NewClusterDeploymentPolicy.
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
