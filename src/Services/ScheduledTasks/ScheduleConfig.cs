namespace BrameRix.Services.ScheduledTasks;

/// <summary>
/// <para>
/// Allows you to setup periodically and scheduled background task.
/// </para>
/// <para>
/// Please read more at <a href="https://en.wikipedia.org/wiki/Cron"> https://en.wikipedia.org/wiki/Cron</a>.
/// </para>
/// </summary>
/// <remarks>
/// <para>
/// Your custom background 
/// task must inherit <see cref="ScheduledTaskService"/>
/// </para>
/// <para>
/// Please register your background task using <see cref="ScheduledServiceExtensions.AddCronJob{T}(Microsoft.Extensions.DependencyInjection.IServiceCollection, System.Action{IScheduleConfig{T}})"/>
/// </para>
/// </remarks>
/// <example>
/// services.AddCronJob{MyScheduledTaskService}
///  (c =&gt;
///    {
///        c.CronExpression = @"* * * * *"; // run the service every minute
///        c.TimeZoneInfo = TimeZoneInfo.Local;
///    }
/// );
/// </example>
public class ScheduleConfig<T> : IScheduleConfig<T>
{
    /// <summary>
    /// A cron expression.
    /// </summary>
    /// <remarks>
    /// ┌───────────── minute (0 - 59)
    /// │ ┌───────────── hour (0 - 23)
    /// │ │ ┌───────────── day of the month (1 - 31)
    /// │ │ │ ┌───────────── month (1 - 12)
    /// │ │ │ │ ┌───────────── day of the week (0 - 6) (Sunday to Saturday;
    /// │ │ │ │ │                                   7 is also Sunday on some systems)
    /// * * * * *
    /// </remarks> 
    public string CronExpression { get; set; }

    /// <summary>
    /// <see cref="TimeZoneInfo"/> for cron expression.
    /// </summary>
    public TimeZoneInfo TimeZoneInfo { get; set; }
}
