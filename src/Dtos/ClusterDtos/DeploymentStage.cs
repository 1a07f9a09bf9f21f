/*
 * Distinguishes a cluster operation's validation phase from its deployment phase.
 */
namespace BrameRix.Dtos.ClusterDtos
{
    public enum DeploymentStage
    {
        Validation,
        Deployment,
    }
}
