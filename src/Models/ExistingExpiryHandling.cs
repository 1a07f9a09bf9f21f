/*
 * Handling for an existing expiry: replace it or keep the later one; Replace is the default.
 */
namespace BrameRix.Models
{
    public enum ExistingExpiryHandling
    {
        Replace,
        KeepLater
    }
}
