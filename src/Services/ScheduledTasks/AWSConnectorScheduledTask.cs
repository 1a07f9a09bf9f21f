/*
 * Runs the cloud firewall export on the cron schedule and time zone taken from its schedule
 * config, but only when the licence is Enterprise and covers at least one AWS region. Each run
 * resolves the export service from a fresh DI scope. That scope is disposed when DoWorkAsync
 * returns. Every exception is caught and logged, so none leaves DoWorkAsync.
 */
namespace BrameRix.Services.ScheduledTasks;

using Microsoft.Extensions.Logging;
using BrameRix.Helpers;
using Microsoft.Extensions.DependencyInjection;
using BrameRix.Services.Interfaces;
using BrameRix.Services.LicenseService;

public class AWSConnectorScheduledTask(
IScheduleConfig<AWSConnectorScheduledTask> config,
ILogger<AWSConnectorScheduledTask> logger,
IServiceProvider serviceProvider,
ILicenseState licenseState
) :
    ScheduledTaskService(config.CronExpression,
                         config.TimeZoneInfo,
                         logger)
    {
        private readonly ILogger<AWSConnectorScheduledTask> _logger = logger;
        private readonly IServiceProvider _serviceProvider = serviceProvider;
        private readonly ILicenseState _licenseState = licenseState;
    
     public override async Task DoWorkAsync(CancellationToken cancellationToken)
        {
            // Both conditions must hold. A non-Enterprise licence skips the run before any scope
            // is created, and so does an Enterprise licence whose region count is zero or
            // negative.
            if (_licenseState.GetLicenseType() != LicenseType.Enterprise ||
                _licenseState.GetLicensedAwsRegionsCount() <= 0)
            {
                _logger.LogDebug("Skipping AWS Connector Scheduled Task: AWS Connector is not licensed.");
                return;
            }

            try
            {
                // Use a scope to resolve scoped services
                using var scope = _serviceProvider.CreateScope();
                var awsConnectorService = scope.ServiceProvider.GetRequiredService<IAWSConnectorService>();

                // Execute your AWS connector export logic
                _logger.LogDebug("Starting AWS Connector Scheduled Task...");
                await awsConnectorService.RunAwsConnectorExportsAsync();

                _logger.LogDebug("Finished AWS Connector Scheduled Task.");
            }
            catch (OperationCanceledException ex)
            {
                // Cancellation is logged only at debug level, so a stopped run is not reported as
                // an error.
                _logger.LogDebug(ex, "AWS Connector Scheduled Task was canceled.");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in AWS Connector Scheduled Task: {Msg}", ex.Message);
                _logger.LogDebug(ex.ToString());
            }
        }
}
