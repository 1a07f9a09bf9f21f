/*
 * Four rule states numbered from one; unlike IndicatorStatus, there is no Whitelisted state.
 */
namespace BrameRix.Models
{
    public enum SignatureStatus
    {
        Enabled = 1,
        Disabled = 2,
        Expired = 3,
        Review = 4,
    }
}
