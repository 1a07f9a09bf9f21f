/*
 * Marks indicators as expired on a cron schedule by calling the indicator service from a fresh DI
 * scope on each run, and disposes the scope when the call completes. Cancellation is logged at
 * debug level and any other exception as an error, so a failing run never propagates to the
 * scheduler and the next occurrence is still scheduled by the base class.
 */
using BrameRix.Helpers;
using BrameRix.Services.Interfaces;

namespace BrameRix.Services.ScheduledTasks {
    public class IndicatorsExpiryScheduledTask : ScheduledTaskService
    {
        private readonly ILogger<IndicatorsExpiryScheduledTask> _logger;
        private readonly IServiceProvider _serviceProvider;

        public IndicatorsExpiryScheduledTask(
            IScheduleConfig<IndicatorsExpiryScheduledTask> config,
            ILogger<IndicatorsExpiryScheduledTask> logger,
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
                _logger.LogDebug("Starting Indicators Expiry Scheduled Task...");

                using (var scope = _serviceProvider.CreateScope())
                {
                    var indicatorService = scope.ServiceProvider.GetRequiredService<IIndicatorService>();

                    // Which indicators count as expired and how they are updated is decided inside
                    // the indicator service; this task only triggers it.
                    await indicatorService.ExpireExpiredIndicatorAsync();

                    _logger.LogDebug("Finished Indicators Expiry Scheduled Task.");
                }
            }
            catch (OperationCanceledException ex)
            {
                _logger.LogDebug(ex, "Indicators Expiry Scheduled Task was canceled.");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while trying to expire indicators: {Msg}", ex.Message);
                _logger.LogDebug(ex.ToString());
            }
        }
    }
}
