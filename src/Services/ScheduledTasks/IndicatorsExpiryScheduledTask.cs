/*
 * Runs the indicator expiry step on a schedule by calling the indicator service, resolved from a
 * fresh DI scope each run. No setting or licence is checked, so the step runs every time the
 * schedule fires. Exceptions are caught and logged, so none leaves DoWorkAsync.
 */
namespace BrameRix.Services.ScheduledTasks;

using Microsoft.Extensions.Logging;
using BrameRix.Helpers;
using Microsoft.Extensions.DependencyInjection;
using BrameRix.Services.Interfaces;

    public class IndicatorsExpiryScheduledTask(
        IScheduleConfig<IndicatorsExpiryScheduledTask> config,
        ILogger<IndicatorsExpiryScheduledTask> logger,
        IServiceProvider serviceProvider
    ) :
    
        ScheduledTaskService(config.CronExpression,
                             config.TimeZoneInfo,
                             logger)
        {
            private readonly ILogger<IndicatorsExpiryScheduledTask> _logger = logger;
            private readonly IServiceProvider _serviceProvider = serviceProvider;

        public override async Task DoWorkAsync(CancellationToken cancellationToken)
        {
            try
            {
                _logger.LogDebug("Starting Indicators Expiry Scheduled Task...");

                // Use a scope to resolve scoped services
                using var scope = _serviceProvider.CreateScope();
                var indicatorService = scope.ServiceProvider.GetRequiredService<IIndicatorService>();

                await indicatorService.ExpireExpiredIndicatorAsync();

                _logger.LogDebug("Finished Indicators Expiry Scheduled Task.");
            }
            catch (OperationCanceledException ex)
            {
                // Cancellation is logged only at debug level, so a shutdown during a run is not
                // reported as an error.
                _logger.LogDebug(ex, "Indicators Expiry Scheduled Task was canceled.");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while trying to expire indicators: {Msg}", ex.Message);
                _logger.LogDebug(ex.ToString());
            }
        }
}
