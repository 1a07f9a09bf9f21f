/*
 * Two deployment stages, numbered implicitly: Validation is 0 and Deployment is 1.
 */
namespace BrameRix.Dtos.ClusterDtos;

public enum DeploymentStage
{
    Validation,
    Deployment
}
