/*
 * Checks on a schedule whether a newer app version exists and stores the answer as JSON in the
 * AppUpdatesCheckResults row of the Settings table. DoWorkAsync first reads the telemetry state
 * and stops unless the read succeeded and the state allows update checks. It then passes the
 * licence ID and the state's instance ID to GetLatestAppVersionAsync. That static method makes the
 * HTTP request, deserializes and validates the reply, and wraps every outcome in a ServiceResponse
 * instead of throwing, so DoWorkAsync only branches on Success. Because it is public, static and
 * takes its own HttpClient and logger, it can be called without a task instance.
 */
namespace BrameRix.Services.ScheduledTasks;
using Microsoft.Extensions.Logging;
using BrameRix.Helpers;
using Microsoft.Extensions.DependencyInjection;
using BrameRix.Services.Interfaces;
using BrameRix.Data;
using BrameRix.Models;
using System.Text.Json;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Services.TelemetryService;
using BrameRix.Dtos.SettingsDto;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;


    public class CheckForAppUpdatesScheduledTask(
        IScheduleConfig<CheckForAppUpdatesScheduledTask> config,
        ILogger<CheckForAppUpdatesScheduledTask> logger,
        IServiceProvider serviceProvider
    ) :
        ScheduledTaskService(config.CronExpression,
                             config.TimeZoneInfo,
                             logger)
        {
            private readonly ILogger<CheckForAppUpdatesScheduledTask> _logger = logger;
            private readonly IServiceProvider _serviceProvider = serviceProvider;
 
        public override async Task DoWorkAsync(CancellationToken cancellationToken)
        {
            try
            {
                _logger.LogDebug("Starting Check For App Updates Scheduled Task...");

                // Use a scope to resolve scoped services
                using var scope = _serviceProvider.CreateScope();
                var dbcontext = scope.ServiceProvider.GetRequiredService<BrameRixContext>();
                var licenseService = scope.ServiceProvider.GetRequiredService<ILicenseService>();
                var telemetryService = scope.ServiceProvider.GetRequiredService<ITelemetryService>();

                // A failed read and a missing Data both end the run at debug level, so the HTTP
                // request is never made without a readable telemetry state.
                var stateResponse = await telemetryService.GetStateAsync(cancellationToken);
                if (!stateResponse.Success || stateResponse.Data == null)
                {
                    _logger.LogDebug("Skipping the update check: the telemetry state could not be read ({Description}).", stateResponse.ErrorSummary);
                    return;
                }
                if (!stateResponse.Data.UpdateCheckEnabled)
                {
                    _logger.LogDebug("Skipping the update check: update checks are disabled for this installation.");
                    return;
                }

                // The client is created by the name StandardClient, so any handlers or timeouts
                // configured for that name apply to the update request.
                var httpClientFactory = scope.ServiceProvider.GetRequiredService<IHttpClientFactory>();
                var httpClient = httpClientFactory.CreateClient("StandardClient");

                string licenseId = licenseService.GetLicenseId();
                var updateServerUrl = scope.ServiceProvider.GetRequiredService<IOptions<AppConfig>>().Value.AdvancedSettings.TelemetryServerUrl;
                var latestAppVersion = await GetLatestAppVersionAsync(httpClient, licenseId, stateResponse.Data.InstanceId, _logger, updateServerUrl: updateServerUrl);

                // A failed check leaves the stored setting untouched, so the last successful
                // result stays in place.
                if (latestAppVersion.Success)
                {
                   var AppUpdatesCheckResults = await dbcontext.Settings
                        .Where(s => s.Name == "AppUpdatesCheckResults")
                        .FirstOrDefaultAsync(cancellationToken);

                    // Nothing is created when the row is missing: the result is only written into
                    // an existing AppUpdatesCheckResults setting.
                    if (AppUpdatesCheckResults != null)
                    {
                        dbcontext.Attach(AppUpdatesCheckResults);
                        // A save failure is caught and logged here, so the run still reaches its
                        // finished message.
                        try
                        {
                            AppUpdatesCheckResults.Value = System.Text.Json.JsonSerializer.Serialize(latestAppVersion.Data);
                            // Only Value is flagged as modified, so SaveChangesAsync writes that
                            // column and leaves the rest of the row as loaded.
                            dbcontext.Entry(AppUpdatesCheckResults).Property(x => x.Value).IsModified = true;
                            await dbcontext.SaveChangesAsync(cancellationToken);
                            _logger.LogDebug("Updated AppUpdatesCheckResults Successfully to: {Value}", AppUpdatesCheckResults.Value);
                        }
                        catch (Exception ex)
                        {
                                _logger.LogError(ex, "Error while trying to update AppUpdatesCheckResults setting: {Msg}", ex.Message);
                                _logger.LogDebug(ex.ToString());
                        }
                    }
                }
                else
                {
                    _logger.LogDebug("Check For App Updates Failed: {Description}.", latestAppVersion.ErrorSummary);
                }

                _logger.LogDebug("Finished Check For App Updates Scheduled Task.");
            }
            catch (OperationCanceledException ex)
            {
                _logger.LogDebug(ex, "Check For App Updates Scheduled Task was canceled.");
            }
            catch (Exception ex)
            {
                // Failures from resolving services, reading telemetry state or querying settings
                // end here, so no exception leaves DoWorkAsync.
                _logger.LogError(ex, "Error while trying to check for app update: {Msg}", ex.Message);
                _logger.LogDebug(ex.ToString());
            }
        }

        /// <summary>
        /// A null logger or outputLogs set to false silences every log call. Every exception raised
        /// inside is caught, and each path returns a ServiceResponse that carries data only on
        /// success. A null updateServerUrl means the vendor's address.
        /// </summary>
        public static async Task<ServiceResponse<CheckForAppUpdatesDto>> GetLatestAppVersionAsync(HttpClient httpClient, string licenseId, string instanceId, ILogger<CheckForAppUpdatesScheduledTask> _logger, bool outputLogs = true, string? updateServerUrl = null)
        {
            try
            {
                if (_logger != null && outputLogs) _logger.LogDebug("Running GetLatestAppVersionAsync");

                string appVersion = Utils.GetAppVersion();
                string osName = Utils.GetOsName();
                // The container flag is the bool's ToString, so it is sent as True or False. The
                // licence ID, version and instance ID are URL-escaped, and a null one is sent as
                // an empty parameter.
                string isContainer = Utils.IsRunningInContainer().ToString();
                string instanceGuid = instanceId ?? string.Empty;
                string requestUri = $"{updateServerUrl ?? "https://update.vendor.example/check.php"}?id={Uri.EscapeDataString(licenseId ?? string.Empty)}&version={Uri.EscapeDataString(appVersion ?? string.Empty)}&os={osName}&container={isContainer}&instance={Uri.EscapeDataString(instanceGuid)}";

                using (var response = await httpClient.GetAsync(requestUri))
                {
                    // Any non-success status skips to the failure response below, whose message
                    // carries the status code.
                    if (response.IsSuccessStatusCode)
                    {
                        using var fileContent = await response.Content.ReadAsStreamAsync();
                        // The body is buffered in memory so its byte length can be logged before
                        // parsing. Position is reset to 0 because the copy leaves it at the end,
                        // where deserializing would find no data.
                        var fileContentMemStream = new MemoryStream();

                        await fileContent.CopyToAsync(fileContentMemStream);
                        if (_logger != null && outputLogs) _logger.LogDebug("Downloaded {Length} bytes.", fileContentMemStream.Length);

                        fileContentMemStream.Position = 0;

                        using (var fileReader = new StreamReader(fileContentMemStream))
                        {
                            if (_logger != null && outputLogs) _logger.LogDebug("Deserializing the content.");
                            var latestAppVersion = await System.Text.Json.JsonSerializer.DeserializeAsync<CheckForAppUpdatesDto>(fileContentMemStream);
                            try
                            {
                                // A JSON null body deserializes to null and is turned into an
                                // exception here. It then takes the same failure path as a reply
                                // that fails Validate.
                                if (latestAppVersion == null) throw new Exception("Version data is null");
                                latestAppVersion.Validate("Version data invalid");
                            }
                            catch (Exception ex)
                            {
                                if (_logger != null && outputLogs) _logger.LogDebug(ex, ex.ToString());
                                // The failure message is the full exception text, including the
                                // stack trace, not just the exception message.
                                return new ServiceResponse<CheckForAppUpdatesDto>(
                                    success: false,
                                    statusCode: ResponseStatus.BackendError,
                                    errorSummary: ex.ToString()
                                );
                            }
                            if (outputLogs) _logger?.LogDebug("Version Data: LatestAppVersion: {LatestAppVersion}, ReleaseDate: {ReleaseDate}", latestAppVersion.LatestAppVersion, latestAppVersion.ReleaseDate);
                            if (outputLogs) _logger?.LogDebug("Exiting GetLatestAppVersionAsync Successfully");
                            return new ServiceResponse<CheckForAppUpdatesDto>(
                            success: true,
                            statusCode: ResponseStatus.Ok,
                            data: latestAppVersion
                            );

                        }

                    }
                    if (_logger != null && outputLogs) _logger.LogDebug("Exiting GetLatestAppVersionAsync, Got HTTP Status Code: {StatusCode}", response.StatusCode);
                    return new ServiceResponse<CheckForAppUpdatesDto>(
                        success: false,
                        statusCode: ResponseStatus.BackendError,
                        errorSummary: $"Got HTTP Status Code: {response.StatusCode}"
                    );
                }
            }
            catch (Exception ex)
            {
                if (_logger != null && outputLogs)
                {
                    _logger.LogError(ex, "Error in GetLatestAppVersionAsync: {Msg}", ex.Message);
                    _logger.LogDebug(ex.ToString());
                }
                // Network errors, timeouts and malformed JSON all land here, because deserializing
                // runs outside the inner try. They return a fixed message, so the caller never
                // receives the exception itself.
                return new ServiceResponse<CheckForAppUpdatesDto>(
                    success: false,
                    statusCode: ResponseStatus.BackendError,
                    errorSummary: "Unexpected error encountered while running GetLatestAppVersionAsync."
                );
            }
        }
}
