/*
 * Refreshes outdated threat feeds on a schedule, provided a licence is configured and valid. The
 * licence is checked before any scope is created. The feed service is then resolved per run from a
 * fresh DI scope. Exceptions are caught and logged, so none leaves DoWorkAsync.
 */
namespace BrameRix.Services.ScheduledTasks;

using Microsoft.Extensions.Logging;
using BrameRix.Helpers;
using Microsoft.Extensions.DependencyInjection;
using BrameRix.Services.FeedService;
using BrameRix.Services.Interfaces;

public class FeedsUpdateScheduledTask(
    IScheduleConfig<FeedsUpdateScheduledTask> config,
    ILogger<FeedsUpdateScheduledTask> logger,
    IServiceProvider serviceProvider,
    ILicenseState licenseState
) :
    ScheduledTaskService(config.CronExpression,
                         config.TimeZoneInfo,
                         logger)
        {
            private readonly ILogger<FeedsUpdateScheduledTask> _logger = logger;
            private readonly IServiceProvider _serviceProvider = serviceProvider;
            private readonly ILicenseState _licenseState = licenseState;
        public override async Task DoWorkAsync(CancellationToken cancellationToken)
        {
            try
            {
                _logger.LogDebug("Starting Feeds Update Scheduled Task...");

                // Skip when there is no valid license.
                if (!_licenseState.IsConfigured || !_licenseState.IsValid)
                {
                    _logger.LogDebug("Feeds Update Scheduled Task skipped — license is {Status}.",
                        _licenseState.IsConfigured ? "invalid" : "not configured");
                    return;
                }

                // Use a scope to resolve scoped services
                using var scope = _serviceProvider.CreateScope();
                var feedService = scope.ServiceProvider.GetRequiredService<IFeedService>();

                // Which feeds count as outdated is decided by the feed service; this task only
                // triggers the refresh.
                await feedService.UpdateOutdatedFeeds();

                _logger.LogDebug("Finished Feeds Update Scheduled Task.");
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
