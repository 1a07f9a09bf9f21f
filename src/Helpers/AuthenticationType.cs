/*
 * Five authentication schemes, numbered from one; the default zero matches none.
 */
namespace BrameRix.Helpers
{
    public enum AuthenticationType
    {
        NoAuthentication = 1,
        UsernameAndPassword = 2,
        ApiKey = 3,
        PKI = 4,
        ElasticCloud = 5
    }
}
