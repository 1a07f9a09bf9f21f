/*
 * Feed kinds numbered 1 to 5: rules, IOCs, MISP feed, MISP API or TAXII.
 */
namespace BrameRix.Models
{
    public enum FeedType
    {
        Rules=1,
        IOC=2,
        MISP_Feed=3,
        MISP_API=4,
        TAXII=5
    }
}
