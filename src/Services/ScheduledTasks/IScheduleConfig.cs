/*
 * Holds a cron expression and its time zone, typed by T.
 */
namespace BrameRix.Services.ScheduledTasks;

public interface IScheduleConfig<T>
{
    string CronExpression { get; set; }
    TimeZoneInfo TimeZoneInfo { get; set; }
}
