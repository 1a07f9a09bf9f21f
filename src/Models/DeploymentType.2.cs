/*
 * Four deployment kinds, implicitly numbered 0 to 3 with Fresh first.
 */
namespace BrameRix.Models;

public enum DeploymentType
{
    Fresh,
    Existing,
    Agent,
    Manual
}
