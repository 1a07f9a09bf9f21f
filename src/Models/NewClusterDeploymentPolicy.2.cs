/*
 * Deployment state given to new clusters: deployed, not deployed or unconfigured.
 */
namespace BrameRix.Models
{
    public enum NewClusterDeploymentPolicy
    {
        Deployed = 1,
        NotDeployed = 2,
        Unconfigured = 3
    }
}
