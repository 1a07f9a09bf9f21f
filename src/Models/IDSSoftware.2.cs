/*
 * Detection engines: Suricata is 1, Snort is 2, and All stands apart as 9.
 */
namespace BrameRix.Models
{
    public enum IDSSoftware
    {
        Suricata = 1,
        Snort = 2,
        All = 9
    }
}
