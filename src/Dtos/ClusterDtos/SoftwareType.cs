/*
 * Kinds of target software, numbered from one, so zero names none.
 */
namespace BrameRix.Dtos.ClusterDtos
{
    public enum SoftwareType
    {
        IDS = 1,
        LogShipper = 2,
    }
}
