/*
 * Five indicator states numbered from one, including Expired, Review and Whitelisted.
 */
namespace BrameRix.Models
{
    public enum IndicatorStatus
    {
        Enabled = 1,
        Disabled = 2,
        Expired = 3,
        Review = 4,
        Whitelisted = 5,
    }
}
