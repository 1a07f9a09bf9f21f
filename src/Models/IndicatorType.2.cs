/*
 * Indicator kinds: supported types run 1 to 8, while NotSupported (998) and Unknown (999) sit
 * apart.
 */
namespace BrameRix.Models
{
    public enum IndicatorType
    {
        IP = 1,
        IP_PORT = 2,
        FQDN = 3,        
        EmailAddress = 4,
        URL = 5,
        MD5 = 6,
        SHA1 = 7,
        SHA256 = 8,
        NotSupported = 998,
        Unknown = 999        
    }
}
