/*
 * Update frequency choices: every day (1) or every hour (2).
 */
namespace BrameRix.Models
{
    public enum UpdateFrequency
    {
        EveryDay = 1,
        EveryHour = 2
    }
}
