/*
 * Sends one telemetry snapshot per scheduled run through ITelemetryService, resolved from a new
 * scope each time so scoped dependencies are released after the send. An unsuccessful response is
 * only logged at debug level; there is no retry before the next occurrence. All exceptions are
 * caught here, so none reaches the base loop.
 */
using BrameRix.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BrameRix.Services.ScheduledTasks;

/// <summary>
/// This service sends the telemetry snapshot on its schedule.
/// </summary>
public class TelemetrySnapshotScheduledTask: ScheduledTaskService
{
    private readonly ILogger<TelemetrySnapshotScheduledTask> _logger;
    private readonly IServiceProvider _serviceProvider;

    /// <inheritdoc/>
    public TelemetrySnapshotScheduledTask(IScheduleConfig<TelemetrySnapshotScheduledTask> config,
        ILogger<TelemetrySnapshotScheduledTask> logger, IServiceProvider serviceProvider)
        : base(config.CronExpression, config.TimeZoneInfo, logger)
    {
        _logger = logger;
        _serviceProvider = serviceProvider;
    }

    /// <inheritdoc/>
    public override async Task DoWorkAsync(CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogDebug("Starting Telemetry Snapshot Scheduled Task...");
            using var scope = _serviceProvider.CreateScope();
            var telemetryService = scope.ServiceProvider.GetRequiredService<ITelemetryService>();

            // The stopping token is passed on, so StopAsync can cancel a send that is in progress.
            var response = await telemetryService.SendSnapshotAsync(cancellationToken);
            if (!response.Success)
            {
                _logger.LogDebug("Telemetry snapshot was not sent: {Description}.", response.ErrorSummary);
            }
            _logger.LogDebug("Finished Telemetry Snapshot Scheduled Task.");
        }
        catch (OperationCanceledException e)
        {
            // Expected at shutdown, so it is logged at debug level only. The base loop then sees
            // the canceled token and exits.
            _logger.LogDebug(e, "Telemetry Snapshot Scheduled Task was canceled.");
        }
        catch (Exception e)
        {
            // Only the message goes into the error entry; the full exception text, including the
            // stack trace, follows at debug level.
            _logger.LogError(e, "Error while trying to send the telemetry snapshot: {Msg}", e.Message);
            _logger.LogDebug(e.ToString());
        }
    }
}
