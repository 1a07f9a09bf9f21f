/*
 * Deletes expired IDS detection rules on a schedule. Each run reads the app settings from a fresh
 * DI scope. The rule service is called only when the read succeeded, the settings exist,
 * DeleteExpiredRules is true and DeleteExpiredRulesAfter has a value; otherwise the run logs and
 * returns. Exceptions are caught and logged, so none leaves DoWorkAsync.
 */
namespace BrameRix.Services.ScheduledTasks;

using Microsoft.Extensions.Logging;
using BrameRix.Helpers;
using Microsoft.Extensions.DependencyInjection;
using BrameRix.Services.SettingsService;
using BrameRix.Services.IDSRuleService;

    public class DeleteExpiredRulesScheduledTask(
        IScheduleConfig<DeleteExpiredRulesScheduledTask> config,
        ILogger<DeleteExpiredRulesScheduledTask> logger,
        IServiceProvider serviceProvider
    ) :
        ScheduledTaskService(config.CronExpression,
                             config.TimeZoneInfo,
                             logger)
        {
            private readonly ILogger<DeleteExpiredRulesScheduledTask> _logger = logger;
            private readonly IServiceProvider _serviceProvider = serviceProvider;

        public override async Task DoWorkAsync(CancellationToken cancellationToken)
        {
            try
            {
                _logger.LogInformation("Starting Expired IDS Rules Cleanup Scheduled Task...");

                // Use a scope to resolve scoped services
                using var scope = _serviceProvider.CreateScope();
                var settingsService = scope.ServiceProvider.GetRequiredService<ISettingsService>();
                var idsRuleService = scope.ServiceProvider.GetRequiredService<IIDSRuleService>();

                // check if DeleteExpiredRules is enabled
                var settingResponse = await settingsService.GetAppSettingsAsync();
                var AppSettings = settingResponse.Data;

                // The && checks short-circuit in order. AppSettings is dereferenced only after the
                // Success and null checks pass, and the age is read only once HasValue is
                // confirmed. Comparing with == true makes any value other than true count as
                // disabled.
                if (settingResponse.Success && AppSettings != null && 
                    AppSettings.DeleteExpiredRules == true && 
                    AppSettings.DeleteExpiredRulesAfter.HasValue)
                {
                    var DeleteExpiredRulesAfter = AppSettings.DeleteExpiredRulesAfter.Value;
                    await idsRuleService.DeleteExpiredRulesAsync(DeleteExpiredRulesAfter);
                }
                else
                {
                    _logger.LogInformation("Deleting expired IDS rules is disabled or not configured.");
                    // This early return skips the finished message, so a disabled run logs only
                    // the start line and the disabled line.
                    return;
                }

                // Reached only after DeleteExpiredRulesAsync completes without throwing.
                _logger.LogInformation("Finished Expired IDS Rules Cleanup Scheduled Task.");
            }
            catch (OperationCanceledException ex)
            {
                _logger.LogDebug(ex, "Expired IDS Rules Cleanup Scheduled Task was canceled.");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while trying to cleanup expired IDS rules: {Msg}", ex.Message);
                _logger.LogDebug(ex.ToString());
            }
        }
}
