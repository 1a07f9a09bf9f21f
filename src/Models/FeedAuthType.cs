/*
 * Four feed authentication methods, numbered from one; None is one, not zero.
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
