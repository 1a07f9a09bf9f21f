/*
 * Host platform kinds; None is 0, which is also the default value of an unset field.
 */
namespace BrameRix.Models;

public enum HostPlatformType
{
    None,
    SecurityOnion,
    VyOS,
    pfSense,
    OPNsense,
    Untangle
}
