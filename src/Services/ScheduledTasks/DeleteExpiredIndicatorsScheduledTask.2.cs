/*
 * Deletes expired indicators on a schedule, but only when the application settings turn the
 * feature on. Each run opens a fresh scope, reads DeleteExpiredIndicators and
 * DeleteExpiredIndicatorsAfter through the settings service and, if the flag is set, passes the
 * second value to the indicator service's deletion call. Otherwise the run only logs that the
 * feature is disabled. Progress is logged at information level and exceptions are logged rather
 * than rethrown, so the schedule keeps going.
 */
using BrameRix.Services.SettingsService;
using BrameRix.Services.Interfaces;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Helpers;

namespace BrameRix.Services.ScheduledTasks {
    public class DeleteExpiredIndicatorsScheduledTask : ScheduledTaskService
    {
        private readonly ILogger<DeleteExpiredIndicatorsScheduledTask> _logger;
        private readonly IServiceProvider _serviceProvider;

        public DeleteExpiredIndicatorsScheduledTask(
            IScheduleConfig<DeleteExpiredIndicatorsScheduledTask> config,
            ILogger<DeleteExpiredIndicatorsScheduledTask> logger,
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
                _logger.LogInformation("Starting Expired Indicators Cleanup Scheduled Task...");

                using (var scope = _serviceProvider.CreateScope())
                {
                    var settingsService = scope.ServiceProvider.GetRequiredService<ISettingsService>();
                    var indicatorService = scope.ServiceProvider.GetRequiredService<IIndicatorService>();

                    // Fetch settings
                    var appSettings = await settingsService.GetAppSettingsAsync();
                    // Both settings are read before the flag is checked; if the response carries
                    // no Data, the dereference throws and the run ends in the generic error
                    // handler without deleting anything.
                    var deleteExpiredIndicators = appSettings.Data.DeleteExpiredIndicators.Value;
                    var deleteExpiredIndicatorsAfter = appSettings.Data.DeleteExpiredIndicatorsAfter.Value;
                    
                    // Check if feature is enabled
                    if (deleteExpiredIndicators)
                    {
                        // Call service method
                        await indicatorService.DeleteExpiredIndicatorAsync(deleteExpiredIndicatorsAfter);
                    }
                    else
                    {
                        _logger.LogInformation("Deleting expired indicators is disabled.");
                    }

                    _logger.LogInformation("Finished Expired Indicators Cleanup Scheduled Task.");
                }
            }
            catch (OperationCanceledException ex)
            {
                _logger.LogDebug(ex, "Expired Indicators Cleanup Scheduled Task was canceled.");
            }
            catch (Exception ex)
            {
                // The error log gets the message, and the debug line below adds the full exception
                // with its stack trace.
                _logger.LogError(ex, "Error while trying to cleanup expired indicators: {Msg}", ex.Message);
                _logger.LogDebug(ex.ToString());
            }
        }
    }
}
