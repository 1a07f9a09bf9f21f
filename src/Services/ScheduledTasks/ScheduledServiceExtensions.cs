/*
 * Registers a ScheduledTaskService subclass as a hosted service together with its schedule. The
 * caller's delegate fills a fresh ScheduleConfig<T>, which is checked and then registered as the
 * singleton IScheduleConfig<T>. Because the type parameter differs per task, each task's
 * constructor receives its own schedule when the host builds it.
 */
using Microsoft.Extensions.DependencyInjection;

namespace BrameRix.Services.ScheduledTasks;

/// <summary>
/// Extensions related to setting up scheduled background tasks.
/// </summary>
/// <example>
/// var builder = Host.CreateDefaultBuilder(args);
/// builder.ConfigureServices((hostContext, services) =>
/// {
///     // other registrations...
///     services.AddCronJob&lt;MyScheduledTaskService&gt;(c =&gt;
///     {
///         c.CronExpression = @"* * * * *"; // run the service every minute
///         c.TimeZoneInfo = TimeZoneInfo.Local;
///     });
/// });
/// </example>
public static class ScheduledServiceExtensions
{
    /// <summary>
    /// Extension method to register a <see cref="ScheduledTaskService"/> class.
    /// </summary>
    /// <typeparam name="T">Your custom background task service that inherits
    /// <see cref="ScheduledTaskService"/></typeparam>
    /// <param name="services">Dependency injection <see cref="IServiceCollection"/> container.</param>
    /// <param name="options">Setup schedule options for your task.</param>
    /// <returns></returns>
    public static IServiceCollection AddCronJob<T>(this IServiceCollection services,
        Action<IScheduleConfig<T>> options) where T : ScheduledTaskService
    {
        if (options == null)
        {
            throw new ArgumentNullException(nameof(options), @"Please provide Schedule Configurations.");
        }

        var config = new ScheduleConfig<T>();
        // The delegate runs right here, so an empty expression is rejected at registration time.
        // The cron syntax itself is only checked later, when the task's constructor parses it.
        options(config);

        // Null, empty and whitespace-only expressions are all rejected; a present but malformed
        // one passes this check.
        if (string.IsNullOrWhiteSpace(config.CronExpression))
        {
            throw new ArgumentNullException(nameof(ScheduleConfig<T>.CronExpression),
                @"Empty Cron Expression is not allowed.");
        }

        // Registered as the interface, which is the type the task constructors ask for.
        services.AddSingleton<IScheduleConfig<T>>(config);
        services.AddHostedService<T>();

        return services;
    }
}
