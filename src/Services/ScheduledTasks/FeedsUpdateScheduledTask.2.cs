/*
 * Triggers an update of outdated feeds each time the cron schedule fires. A new DI scope per run
 * supplies the feed service, which decides which feeds count as outdated and refreshes them, and
 * the scope is disposed when the call finishes. Cancellation is logged at debug level and other
 * failures as errors, so a failed run is not rethrown and the scheduler still arms the next run.
 */
using BrameRix.Helpers;
using BrameRix.Services.FeedService;

namespace BrameRix.Services.ScheduledTasks {
    public class FeedsUpdateScheduledTask : ScheduledTaskService
    {
        private readonly ILogger<FeedsUpdateScheduledTask> _logger;
        private readonly IServiceProvider _serviceProvider;

        public FeedsUpdateScheduledTask(
            IScheduleConfig<FeedsUpdateScheduledTask> config,
            ILogger<FeedsUpdateScheduledTask> logger,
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
                _logger.LogDebug("Starting Feeds Update Scheduled Task...");

                // The scope is created per run so the feed service and its scoped dependencies are
                // fresh for each update and released afterwards.
                using (var scope = _serviceProvider.CreateScope())
                {
                    var feedService = scope.ServiceProvider.GetRequiredService<IFeedService>();

                    await feedService.UpdateOutdatedFeeds();

                    _logger.LogDebug("Finished Feeds Update Scheduled Task.");
                }
            }
            catch (OperationCanceledException ex)
            {
                _logger.LogDebug(ex, "Feeds Update Scheduled Task was canceled.");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while trying to update feeds: {Msg}", ex.Message);
                _logger.LogDebug(ex.ToString());
            }
        }
    }
}
