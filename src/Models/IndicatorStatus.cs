/*
 * Five indicator states numbered from one, including Expired, Review and Whitelisted; Unknown
 * (zero, the default) marks a status left unset.
 */
namespace BrameRix.Models
{
    public enum IndicatorStatus
    {
        Unknown = 0,
        Enabled = 1,
        Disabled = 2,
        Expired = 3,
        Review = 4,
        Whitelisted = 5,
    }
}
