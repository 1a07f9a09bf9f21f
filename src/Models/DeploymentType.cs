/*
 * Four deployment types; Fresh, at zero, is what an unset value holds.
 */
namespace BrameRix.Models
{
    public enum DeploymentType
    {
        Fresh,
        Existing,
        Agent,
        Manual,
        PrimarySecondary,
        Onprem
    }
}
