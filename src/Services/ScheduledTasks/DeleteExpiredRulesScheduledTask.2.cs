/*
 * Deletes expired IDS rules on a cron schedule when the app settings turn this on. Each run opens
 * a new DI scope and gets the settings and rule services from it. It then reads the app settings
 * and passes the configured hour count to the rule service. Cancellation and other exceptions are
 * logged and not rethrown.
 */
using BrameRix.Services.IDSRuleService;
using BrameRix.Services.SettingsService;

namespace BrameRix.Services.ScheduledTasks
{
    public class DeleteExpiredRulesScheduledTask : ScheduledTaskService
    {
        private readonly ILogger<DeleteExpiredRulesScheduledTask> _logger;
        private readonly IServiceProvider _serviceProvider;

        public DeleteExpiredRulesScheduledTask(IScheduleConfig<DeleteExpiredRulesScheduledTask> config,
            ILogger<DeleteExpiredRulesScheduledTask> logger, IServiceProvider serviceProvider)
            : base(config.CronExpression, config.TimeZoneInfo, logger)
        {
            _logger = logger;
            _serviceProvider = serviceProvider;
        }

        public override async Task DoWorkAsync(CancellationToken cancellationToken)
        {
            try
            {
                _logger.LogInformation("Starting Expired IDS Rules Cleanup Scheduled Task...");
                using IServiceScope scope = _serviceProvider.CreateScope();
                // Both services come from the per-run scope, which is disposed when the method
                // exits.
                ISettingsService settingsService = scope.ServiceProvider.GetRequiredService<ISettingsService>();
                IIDSRuleService idsRuleService = scope.ServiceProvider.GetRequiredService<IIDSRuleService>();

                var appSettingsResult = await settingsService.GetAppSettingsAsync(null);
                // Goes on only if the call succeeded, returned data, DeleteExpiredRules is true
                // and DeleteExpiredRulesAfter has a value. For example, true with a null hour
                // count counts as not configured.
                if (!appSettingsResult.Success || appSettingsResult.Data is not { DeleteExpiredRules: true, DeleteExpiredRulesAfter: not null })
                {
                    _logger.LogInformation("Deleting expired IDS rules is disabled or not configured.");
                    return;
                }

                // The pattern above rules out null, so .Value cannot throw here.
                int afterHours = appSettingsResult.Data.DeleteExpiredRulesAfter.Value;
                await idsRuleService.DeleteExpiredRulesAsync(afterHours);

                _logger.LogInformation("Finished Expired IDS Rules Cleanup Scheduled Task.");
            }
            catch (OperationCanceledException ex)
            {
                // Cancellation is logged at debug level only, not as an error.
                _logger.LogDebug(ex, "Expired IDS Rules Cleanup Scheduled Task was canceled.");
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error while trying to cleanup expired IDS rules: {Msg}", e.Message);
                // The full exception text, including the stack trace, also goes to debug level.
                _logger.LogDebug( e.ToString());
            }
        }
    }
}
