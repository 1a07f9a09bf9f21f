/*
 * Authentication methods for feeds, numbered 1 to 4, with None included.
 */
namespace BrameRix.Models
{
    public enum FeedAuthType
    {
        None = 1,
        SecretCode = 2,
        BasicHttpAuth = 3,
        ApiKey = 4
    }
}
