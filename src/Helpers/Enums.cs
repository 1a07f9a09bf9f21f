/*
 * Holds two enums: authentication methods numbered 1 to 5, and license tiers 1 to 3.
 */
namespace BrameRix.Helpers
{
    public enum AuthenticationType
    {
        NoAuthentication = 1,
        UsernameAndPassword = 2,
        ApiKey = 3,
        PKI = 4,
        ElasticCloud = 5,
    }

    public enum LicenseType
    {
        Standard = 1,
        Professional = 2,
        Enterprise = 3
    }
}
