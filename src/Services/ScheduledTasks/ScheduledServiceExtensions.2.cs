/*
 * Registers a scheduled task type as a hosted service together with its schedule. The caller's
 * delegate fills a new ScheduleConfig, and the cron expression must not be blank. That instance is
 * then registered as the singleton IScheduleConfig<T> that the task's constructor receives.
 */
namespace BrameRix.Services.ScheduledTasks {
    public static class ScheduledServiceExtensions
    {
        public static IServiceCollection AddCronJob<T>(this IServiceCollection services,
            Action<IScheduleConfig<T>> options)
            where T : ScheduledTaskService
        {
            if (options == null)
            {
                throw new ArgumentNullException(nameof(options),
                    @"Please provide Schedule Configurations.");
            }
            var config = new ScheduleConfig<T>();
            options.Invoke(config);
            // Only blank or missing expressions are rejected here; syntax errors surface later,
            // when the task's constructor parses the expression.
            if (string.IsNullOrWhiteSpace(config.CronExpression))
            {
                throw new ArgumentNullException(nameof(ScheduleConfig<T>.CronExpression),
                    @"Empty Cron Expression is not allowed.");
            }

            services.AddSingleton<IScheduleConfig<T>>(config);
            services.AddHostedService<T>();
            return services;
        }
    }
}
