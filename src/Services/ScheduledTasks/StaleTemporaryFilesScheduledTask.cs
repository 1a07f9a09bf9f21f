/*
 * Deletes stale temporary files from a directory on each scheduled run. Each run opens a
 * dependency-injection scope to resolve the settings service and reads the ClusterOperations
 * settings. It then hands these to AnsiblePlaybookService, which derives the minimum file age and
 * removes older files. If the settings cannot be read, the run is skipped rather than deleting
 * with an assumed age.
 */
using BrameRix.Helpers;
using BrameRix.Services.AnsiblePlaybookService;
using BrameRix.Services.SettingsService;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BrameRix.Services.ScheduledTasks;

/// <summary>
/// This service deletes the SSH files that interrupted operations left behind
/// in the temporary directory. Only files older than a minimum age taken from
/// the operation timeouts are removed, so files that running operations still
/// use are left alone.
/// </summary>
public class StaleTemporaryFilesScheduledTask: ScheduledTaskService
{
    private readonly ILogger<StaleTemporaryFilesScheduledTask> _logger;
    private readonly IServiceProvider _serviceProvider;

    /// <summary>
    /// The directory whose stale files are removed; the operating system's
    /// temporary directory by default.
    /// </summary>
    internal string TemporaryDirectory { get; set; } = Path.GetTempPath();

    /// <inheritdoc/>
    public StaleTemporaryFilesScheduledTask(IScheduleConfig<StaleTemporaryFilesScheduledTask> config,
        ILogger<StaleTemporaryFilesScheduledTask> logger, IServiceProvider serviceProvider)
        : base(config.CronExpression, config.TimeZoneInfo, logger)
    {
        _logger = logger;
        _serviceProvider = serviceProvider;
    }

    /// <inheritdoc/>
    public override async Task DoWorkAsync(CancellationToken cancellationToken)
    {
        // Stays null whenever the settings could not be read, whether by an unsuccessful result or
        // by an exception; the check below relies on this.
        AppSettings? settings = null;
        try
        {
            // A new scope per run means the services resolved here are disposed when the run ends,
            // rather than living as long as the singleton hosted service.
            using var scope = _serviceProvider.CreateScope();
            ISettingsService settingsService = scope.ServiceProvider.GetRequiredService<ISettingsService>();
            var operationTimeouts =
                await settingsService.GetAppSettingsAsync(new List<string> { "ClusterOperations" });
            if (operationTimeouts.Success && operationTimeouts.Data != null)
            {
                settings = operationTimeouts.Data;
            }
            else
            {
                _logger.LogDebug("Could not read the operation timeouts: {Error}",
                    operationTimeouts.ErrorSummary);
            }
        }
        catch (Exception e)
        {
            // Caught here, so a failed read leads to the skipped run below instead of reaching the
            // base loop's error log.
            _logger.LogDebug(e, "Could not read the operation timeouts: {Message}", e.Message);
        }

        if (settings == null)
        {
            // Without the timeouts no safe age is known, and a guessed one could
            // remove a file that a running operation still uses.
            _logger.LogWarning("Not looking for SSH files that interrupted operations left in {Directory} this time: the operation timeouts could not be read from the settings, and an age shorter than theirs could remove files a running operation uses. Trying again in an hour.",
                TemporaryDirectory);
            return;
        }

        // The current UTC time is the reference against which file ages are compared to the
        // minimum age derived from the settings.
        await AnsiblePlaybookService.AnsiblePlaybookService.RemoveStaleTemporaryFilesAsync(TemporaryDirectory, DateTime.UtcNow,
            AnsiblePlaybookService.AnsiblePlaybookService.GetStaleTemporaryFileMinimumAge(settings), _logger);
    }
}
