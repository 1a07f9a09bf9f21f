/*
 * Distinguishes IDS software (1) from log shipper software (2).
 */
namespace BrameRix.Dtos.ClusterDtos
{
    public enum SoftwareType
    {
        IDS = 1,
        LogShipper = 2
    }
}
