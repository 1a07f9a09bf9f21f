/*
 * Mutable holder for one task's cron expression and time zone, filled in by AddCronJob.
 */
namespace BrameRix.Services.ScheduledTasks {
    public class ScheduleConfig<T> : IScheduleConfig<T> {
        public string CronExpression { get; set; }
        public TimeZoneInfo TimeZoneInfo { get; set; }
    }
}
