/*
 * Two rules-registration states; the default value zero means Ready.
 */
namespace BrameRix.Dtos.ClusterDtos
{
    public enum RulesRegistrationStatus
    {
        Ready,
        PathUnknown
    }
}
