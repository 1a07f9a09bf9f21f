/*
 * Signature status values 1 to 4; unlike indicator status, there is no Whitelisted state.
 */
namespace BrameRix.Models
{   
    public enum SignatureStatus
    {
        Enabled = 1,
        Disabled = 2,
        Expired = 3,
        Review = 4
    }
}
