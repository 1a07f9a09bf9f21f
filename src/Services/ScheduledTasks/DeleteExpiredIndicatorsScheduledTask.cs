/*
 * Deletes expired threat indicators on a schedule when the app settings enable it. Each run
 * resolves the settings and indicator services from a fresh DI scope. It reads the on/off switch
 * and the age value, then either calls the deletion with that age or logs that deletion is
 * disabled. Any exception, including one from reading the settings, is caught and logged, so none
 * leaves DoWorkAsync.
 */
namespace BrameRix.Services.ScheduledTasks;

using Microsoft.Extensions.Logging;
using BrameRix.Helpers;
using Microsoft.Extensions.DependencyInjection;
using BrameRix.Services.SettingsService;
using BrameRix.Services.Interfaces;

    public class DeleteExpiredIndicatorsScheduledTask(
        IScheduleConfig<DeleteExpiredIndicatorsScheduledTask> config,
        ILogger<DeleteExpiredIndicatorsScheduledTask> logger,
        IServiceProvider serviceProvider
    ) :
        ScheduledTaskService(config.CronExpression,
                             config.TimeZoneInfo,
                             logger)
        {
            private readonly ILogger<DeleteExpiredIndicatorsScheduledTask> _logger = logger;
            private readonly IServiceProvider _serviceProvider = serviceProvider;
        public override async Task DoWorkAsync(CancellationToken cancellationToken)
        {
            try
            {
                _logger.LogInformation("Starting Expired Indicators Cleanup Scheduled Task...");

                // Use a scope to resolve scoped services
                using var scope = _serviceProvider.CreateScope();
                var settingsService = scope.ServiceProvider.GetRequiredService<ISettingsService>();
                var indicatorService = scope.ServiceProvider.GetRequiredService<IIndicatorService>();

                // check if DeleteExpiredIndicators is enabled
                var settingResponse = await settingsService.GetAppSettingsAsync();
                var AppSettings = settingResponse.Data;
                var DeleteExpiredIndicatorsEnabled = AppSettings.DeleteExpiredIndicators.Value;
                // The age value is read before the switch is tested and is passed unchanged to
                // DeleteExpiredIndicatorAsync.
                var DeleteExpiredIndicatorsAfter = AppSettings.DeleteExpiredIndicatorsAfter.Value;

                // When disabled, the run still falls through to the finished message below. The
                // expired-rules task instead returns early.
                if (DeleteExpiredIndicatorsEnabled)
                {
                    await indicatorService.DeleteExpiredIndicatorAsync(DeleteExpiredIndicatorsAfter);
                }
                else
                {
                    _logger.LogInformation("Deleting expired indicators is disabled.");
                }

                _logger.LogInformation("Finished Expired Indicators Cleanup Scheduled Task.");
            }
            catch (OperationCanceledException ex)
            {
                _logger.LogDebug(ex, "Expired Indicators Cleanup Scheduled Task was canceled.");
            }
            catch (Exception ex)
            {
                // Errors are logged twice: at error level with the message, then at debug level
                // with the full text including the stack trace.
                _logger.LogError(ex, "Error while trying to cleanup expired indicators: {Msg}", ex.Message);
                _logger.LogDebug(ex.ToString());
            }
        }
}
