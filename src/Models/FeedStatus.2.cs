/*
 * Feed state: Enabled is 1 and Disabled is 2, with no zero member.
 */
namespace BrameRix.Models
{
    public enum FeedStatus
    {
        Enabled = 1,
        Disabled = 2
    }
}
