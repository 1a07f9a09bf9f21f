/*
 * Feed on/off state, numbered from one, so zero is neither value.
 */
namespace BrameRix.Models
{
    public enum FeedStatus
    {
        Enabled = 1,
        Disabled = 2
    }
}
