/*
 * Runs the AWS connector exports each time the cron schedule in ScheduledTaskService fires. Each
 * run opens a fresh DI scope, resolves the connector service from it and awaits its exports, and
 * the scope is disposed afterwards. Cancellation is logged at debug level and any other exception
 * is logged as an error, so no exception escapes back to the scheduler and later runs still
 * happen.
 */
using BrameRix.Services.Interfaces;

namespace BrameRix.Services.ScheduledTasks {
    public class AWSConnectorScheduledTask : ScheduledTaskService
    {
        private readonly ILogger<AWSConnectorScheduledTask> _logger;
        private readonly IServiceProvider _serviceProvider;

        public AWSConnectorScheduledTask(
            IScheduleConfig<AWSConnectorScheduledTask> config,
            ILogger<AWSConnectorScheduledTask> logger,
            IServiceProvider serviceProvider)
            : base(config.CronExpression, config.TimeZoneInfo, logger)
        {
            _logger = logger;
            _serviceProvider = serviceProvider;
        }

        public override async Task DoWorkAsync(CancellationToken cancellationToken)
        {
            try
            {
                // A hosted service lives for the whole application, so a new scope per run is what
                // lets scoped dependencies be resolved here and released when the run ends.
                using (var scope = _serviceProvider.CreateScope())
                {
                    var awsConnectorService = scope.ServiceProvider.GetRequiredService<IAWSConnectorService>();

                    _logger.LogDebug("Starting AWS Connector Scheduled Task...");

                    await awsConnectorService.RunAwsConnectorExportsAsync();

                    _logger.LogDebug("Finished AWS Connector Scheduled Task.");
                }
            }
            catch (OperationCanceledException ex)
            {
                _logger.LogDebug(ex, "AWS Connector Scheduled Task was canceled.");
            }
            catch (Exception ex)
            {
                // The message goes to the error log and the full exception text, including the
                // stack trace, goes to the debug log.
                _logger.LogError(ex, "Error in AWS Connector Scheduled Task: {Msg}", ex.Message);
                _logger.LogDebug(ex.ToString());
            }
        }
    }
}
