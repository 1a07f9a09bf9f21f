/*
 * Three deployment policies for new clusters, numbered one to three.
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
