/*
 * Two deployment modes; Default is zero, so an unset value means Default.
 */
namespace BrameRix.Models
{
    public enum DeploymentMode
    {
        Default,
        Custom
    }
}
