/*
 * Indicator kinds numbered one to eight, with NotSupported at 998 and Unknown at 999 kept well
 * clear of the real types; zero matches none.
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

        //Used in TaxiiFeedSource class to indicate which stix indictor type is not supported
        NotSupported = 998,
        
        //Unknown type is used to indicate that we don't have control over the type of the attribute.
        Unknown = 999
    }
}
