/*
 * Supported IDS engines; All sits at nine, apart from the two engines.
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
