/*
 * Periodically asks a remote update endpoint for the latest application version and stores the
 * answer in the settings table. DoWorkAsync resolves the database context, app config and a named
 * HTTP client from a per-run scope, then hands the client and the license id to
 * GetLatestAppVersionAsync. That static method builds the query from the license id, the running
 * version, the OS name and the container flag. It downloads and deserializes the JSON, validates
 * it, and reports any failure through a ServiceResponse instead of throwing. Only a successful
 * answer overwrites the AppUpdatesCheckResults setting row, and when that row does not exist
 * nothing is written.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using BrameRix.Data;
using BrameRix.Dtos.SettingsDto;
using BrameRix.Helpers;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using Microsoft.Extensions.Options;

namespace BrameRix.Services.ScheduledTasks
{
    public class CheckForAppUpdatesScheduledTask : ScheduledTaskService
    {
        private readonly ILogger<CheckForAppUpdatesScheduledTask> _logger;
        private readonly IServiceProvider _serviceProvider;

        public CheckForAppUpdatesScheduledTask(
            IScheduleConfig<CheckForAppUpdatesScheduledTask> config,
            ILogger<CheckForAppUpdatesScheduledTask> logger,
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
                _logger.LogDebug("Starting Check For App Updates Scheduled Task...");

                using (var scope = _serviceProvider.CreateScope())
                {
                    var dbcontext = scope.ServiceProvider.GetRequiredService<BrameRixContext>();
                    var _appconfig = scope.ServiceProvider.GetRequiredService<IOptions<AppConfig>>().Value;
                    var httpClientFactory = scope.ServiceProvider.GetRequiredService<IHttpClientFactory>();
                    // Uses whatever configuration is registered under the client name
                    // StandardClient.
                    var httpClient = httpClientFactory.CreateClient("StandardClient");

                    var licenseId = _appconfig.GetLicenseId();

                    // A failed response is not an exception, so the branch below decides between
                    // storing the data and only logging the description.
                    var latestAppVersion = await GetLatestAppVersionAsync(httpClient, licenseId, _logger);
                    if (latestAppVersion.Success)
                    {
                        // Only an existing row is updated; if no setting named
                        // AppUpdatesCheckResults exists, the fetched result is discarded and no
                        // row is inserted.
                        var AppUpdatesCheckResults = await dbcontext.Settings
                            .Where(s => s.Name == "AppUpdatesCheckResults")
                            .FirstOrDefaultAsync(cancellationToken);

                        if (AppUpdatesCheckResults != null)
                        {
                            dbcontext.Attach(AppUpdatesCheckResults);
                            // The inner try keeps a save failure out of the outer handler, so it
                            // is logged with its own message and the finish log below still runs.
                            try
                            {
                                AppUpdatesCheckResults.Value = JsonSerializer.Serialize(latestAppVersion.Data);
                                // Flagging only the Value property as modified limits the UPDATE
                                // issued by SaveChangesAsync to that single column.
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
                        // A failed check is logged at debug level only, and the stored result from
                        // the last successful check stays unchanged.
                        _logger.LogDebug("Check For App Updates Failed: {Description}.", latestAppVersion.Description);
                    }

                    _logger.LogDebug("Finished Check For App Updates Scheduled Task.");
                }
            }
            catch (OperationCanceledException ex)
            {
                _logger.LogDebug(ex, "Check For App Updates Scheduled Task was canceled.");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while trying to check for app update: {Msg}", ex.Message);
                _logger.LogDebug(ex.ToString());
            }
        }

        /// <summary>
        /// Being static and taking the client and logger as parameters, this method needs no task
        /// instance, and a null logger or outputLogs set to false silences all of its logging. It
        /// returns success with the DTO, or failure with BackendError when the status code is not a
        /// success, the JSON is null or fails validation, or anything else throws.
        /// </summary>
        public static async Task<ServiceResponse<CheckForAppUpdatesDto>> GetLatestAppVersionAsync(HttpClient httpClient, string licenseId, ILogger<CheckForAppUpdatesScheduledTask> _logger, bool outputLogs = true)
        {
            try
            {
                if (_logger != null & outputLogs)
                    _logger.LogDebug("Running GetLatestAppVersionAsync");

                // Get the info needed for the update json
                var appVersion = Utils.GetAppVersion();
                var Os = Utils.GetOsName();
                var container = Utils.IsRunningInContainer().ToString();

                // The container value is bool.ToString output, so it is sent as True or False.
                var url = $"https://update.example/check.php?id={licenseId}&version={appVersion}&os={Os}&container={container}";

                // The using block disposes the response once the body has been read or the status
                // code has been reported.
                using (var result = await httpClient.GetAsync(url))
                {
                    if (result.IsSuccessStatusCode)
                    {
                        using (var fileContent = await result.Content.ReadAsStreamAsync())
                        {
                            // The body is buffered in memory first so its byte length can be
                            // logged before it is deserialized.
                            var fileContentMemStream = new MemoryStream();
                            await fileContent.CopyToAsync(fileContentMemStream);

                            if (_logger != null & outputLogs)
                                _logger.LogDebug("Downloaded {Length} bytes.", fileContentMemStream.Length);

                            // After the copy the memory stream sits at its end, so without
                            // rewinding to 0 deserialization would find no data.
                            fileContentMemStream.Position = 0;
                            using (var read = new StreamReader(fileContentMemStream))
                            {
                                if (_logger != null & outputLogs)
                                    _logger.LogDebug("Deserializing the content.");

                                // A JSON literal null comes back as null and is handled just
                                // below, while malformed JSON throws and ends in the outer catch
                                // with its generic message.
                                var data = await JsonSerializer.DeserializeAsync<CheckForAppUpdatesDto>(fileContentMemStream);

                                // Null data and validation failures become a failed response
                                // carrying the full exception text, unlike the outer catch, which
                                // returns only a generic description.
                                try
                                {
                                    if (data == null)
                                    {
                                        throw new Exception("Version data is null");
                                    }

                                    // Any exception thrown by Validate is caught just below and
                                    // turned into a failure response instead of propagating.
                                    data.Validate("Version data invalid");
                                }
                                catch (Exception ex)
                                {
                                    if (_logger != null & outputLogs)
                                        _logger.LogDebug(ex, ex.ToString());

                                    return new ServiceResponse<CheckForAppUpdatesDto>(false, ResponseStatus.BackendError, ex.ToString());
                                }

                                if (_logger != null & outputLogs)
                                    _logger.LogDebug("Version Data: LatestAppVersion: {LatestAppVersion}, ReleaseDate: {ReleaseDate}", data.LatestAppVersion, data.ReleaseDate);

                                if (_logger != null & outputLogs)
                                    _logger.LogDebug("Exiting GetLatestAppVersionAsync Successfully");

                                return new ServiceResponse<CheckForAppUpdatesDto>(true, ResponseStatus.Ok, data);
                            }
                        }
                    }
                    else
                    {
                        if (_logger != null & outputLogs)
                            _logger.LogDebug("Exiting GetLatestAppVersionAsync, Got HTTP Status Code: {StatusCode}", result.StatusCode);

                        // The status code goes into the description, which DoWorkAsync logs at
                        // debug level.
                        return new ServiceResponse<CheckForAppUpdatesDto>(false, ResponseStatus.BackendError, $"Got HTTP Status Code: {result.StatusCode}");
                    }
                }
            }
            catch (Exception ex)
            {
                if (_logger != null & outputLogs)
                {
                    _logger.LogError(ex, "Error in GetLatestAppVersionAsync: {Msg}", ex.Message);
                    _logger.LogDebug(ex.ToString());
                }

                // This covers network errors, JSON parse errors and any other exception, and the
                // details reach only the log, never the returned description.
                return new ServiceResponse<CheckForAppUpdatesDto>(false, ResponseStatus.BackendError, "Unexpected error encountered while running GetLatestAppVersionAsync.");
            }
        }
    }
}
