/*
 * Two rules-registration states, numbered implicitly: Ready is 0 and PathUnknown is 1.
 */
namespace BrameRix.Dtos.ClusterDtos;

public enum RulesRegistrationStatus
{
    Ready,

    PathUnknown
}
