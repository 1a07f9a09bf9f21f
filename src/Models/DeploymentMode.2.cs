/*
 * Deployment mode choice, with Default as 0, the enum's zero value.
 */
namespace BrameRix.Models
{
    public enum DeploymentMode
    {
        Default = 0,
        Custom = 1
    }
}
