/*
 * Host platform kinds; None is zero, so an unset value means None.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Models
{
    public enum HostPlatformType
    {
        None = 0,
        SecurityOnion = 1,
        VyOS = 2,
        pfSense = 3,
        OPNsense = 4,
        Untangle = 5,
    }
}
