/*
 * Two update frequencies, daily and hourly, numbered from one.
 */
namespace BrameRix.Models
{
    public enum UpdateFrequency
    {
        EveryDay = 1,
        EveryHour = 2
    }
}
