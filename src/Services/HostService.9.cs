/*
 * Serves the agents on monitored hosts. Each request names its host by API key, and the service
 * either records a heartbeat or builds a text file for one named Suricata instance on that host:
 * IDS rules, dataset rules, dataset indicator lists, IP reputation categories, IP reputation
 * indicators or IP reputation rules. The file methods share one prelude: load the host with its
 * service instances, resolve the instance through ValidateHostAndSuricataInstanceAsync, fetch app
 * settings, and return a one-line '#Disabled' body when indicator alerting is off. The IP
 * reputation categories, indicators and rules files each build the same sorted list of source
 * names, so their numeric category ids agree. The two indicator-list methods cache their text in
 * IMemoryCache and stamp the instance's LastIndicatorsUpdate on every success path. Each public
 * async method catches its own exceptions and returns a BackendError response instead of throwing.
 */
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using BrameRix.Data;
using BrameRix.Models;
using Microsoft.EntityFrameworkCore;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Infrastructure.Extensions.DtoMapping;
using BrameRix.Services.Interfaces;
using BrameRix.Dtos.HostDtos;
using BrameRix.Dtos.SuricataDtos;
using BrameRix.Services.IDSRuleService;
using BrameRix.Services.SettingsService;
using BrameRix.Services.Exceptions;
using Microsoft.Extensions.Caching.Memory;
using System.Threading.Tasks;

namespace BrameRix.Services;

public class HostService : IHostService
{
    /// <summary>
    /// Change tracking matters here. The heartbeat, indicator-list and IDS-rules methods load
    /// entities tracked and flag each changed property with IsModified before SaveChangesAsync. The
    /// rule-file and categories methods load with AsNoTracking and write nothing.
    /// </summary>
    private readonly BrameRixContext _dbcontext;
    private readonly IIDSRuleService _idsRuleService;
    private readonly ISettingsService _settingsService;
    /// <summary>
    /// Source of every timestamp written here: service versions, heartbeat date, metrics date,
    /// instance UpdatedAt, cache CreatedAt and the last-update stamps.
    /// </summary>
    private readonly IDateTimeProvider _dateTimeProvider;
    /// <summary>
    /// Holds the generated indicator files. Each entry expires 60 minutes after it is set. Dataset
    /// lists are keyed by type, score and configuration group; IP reputation lists by score and
    /// configuration group.
    /// </summary>
    private readonly IMemoryCache _cache;
    private readonly ILogger<HostService> _logger;

    /// <summary>
    /// Stores the injected dependencies as given and does nothing else. A null dependency only
    /// fails when a method first uses it.
    /// </summary>
    public HostService(
        BrameRixContext dbcontext,
        IIDSRuleService idsRuleService,
        ISettingsService settingsService,
        IDateTimeProvider dateTimeProvider,
        IMemoryCache memoryCache,
        ILogger<HostService> logger)
    {
        _dbcontext = dbcontext;
        _idsRuleService = idsRuleService;
        _settingsService = settingsService;
        _dateTimeProvider = dateTimeProvider;
        _cache = memoryCache;
        _logger = logger;
    }

    // -----
    // API Methods 
    // -----
    public async Task<ServiceResponse<bool>> HandleHostHeartbeatAsync(HostHeartbeatInputDto input)
    {
        // Host fields change only for non-blank input. Service versions are merged by name. The
        // whole payload is then stored as the host's LastHeartBeat, and each reported instance
        // that matches one in the database gets its status, uptime and UpdatedAt; active Suricata
        // instances also get rule counts and capture metrics. All of this is saved in one call at
        // the end. If anything throws before that save, the database is not written and the caller
        // gets false with BackendError.
        try
        {
            _logger.LogDebug("Running HandleHostHeartbeatAsync with");

            // The query is tracked and includes ServicesInstances because the instance loop below
            // searches that collection in memory and edits the matches in place. An API key that
            // matches no host returns false with NotFound, and nothing is saved.
            var host = await _dbcontext.Hosts
                .Where(h => h.ApiKey == input.APIKEY)
                .Include(h => h.ServicesInstances)
                .FirstOrDefaultAsync();

            if (host == null)
            {
                _logger.LogDebug("Received a Heart beat from an unknown Host.");
                return new ServiceResponse<bool>(
                    false,
                    ResponseStatus.NotFound,
                    "Host not found, Received a Heart beat from an unknown Host.");
            }

            // Updating Host information.
            if (!string.IsNullOrWhiteSpace(input.Architecture))
            {
                // A null, empty or whitespace value leaves the stored field unchanged, so a
                // heartbeat that omits a field does not erase what an earlier one reported. The
                // same rule governs the five string fields that follow.
                host.Architecture = input.Architecture;
                _dbcontext.Entry(host).Property(x => x.Architecture).IsModified = true;
            }
            if (!string.IsNullOrWhiteSpace(input.Distribution))
            {
                host.Distribution = input.Distribution;
                _dbcontext.Entry(host).Property(x => x.Distribution).IsModified = true;
            }
            if (!string.IsNullOrWhiteSpace(input.DistributionVersion))
            {
                host.DistributionVersion = input.DistributionVersion;
                _dbcontext.Entry(host).Property(x => x.DistributionVersion).IsModified = true;
            }
            if (!string.IsNullOrWhiteSpace(input.Kernel))
            {
                host.Kernel = input.Kernel;
                _dbcontext.Entry(host).Property(x => x.Kernel).IsModified = true;
            }
            if (!string.IsNullOrWhiteSpace(input.KernelVersion))
            {
                host.KernelVersion = input.KernelVersion;
                _dbcontext.Entry(host).Property(x => x.KernelVersion).IsModified = true;
            }
            if (!string.IsNullOrWhiteSpace(input.PythonVersion))
            {
                host.PythonVersion = input.PythonVersion;
                _dbcontext.Entry(host).Property(x => x.PythonVersion).IsModified = true;
            }
            // A null or empty interface list keeps the previous list. A non-empty one replaces the
            // stored list wholesale; old and new entries are not merged.
            if (input.NetworkInterfaces != null && input.NetworkInterfaces.Count > 0)
            {
                host.NetworkInterfaces = input.NetworkInterfaces;
                _dbcontext.Entry(host).Property(x => x.NetworkInterfaces).IsModified = true;
            }

            // Versions are merged by service name, ignoring case. An existing entry is
            // overwritten, including the casing of its name, and gets a new UpdatedAt. An unknown
            // name is appended. Stored services the agent did not report are left as they are.
            // Example: stored 'suricata' and reported 'Suricata' update that one entry and rename
            // it 'Suricata'.
            if (input.ServicesStatus != null)
            {
                if (host.ServicesVersion == null)
                {
                    host.ServicesVersion = new List<ServiceVersion>();
                }
                foreach (var inputService in input.ServicesStatus)
                {
                    // ToLower is called on both names, so a null Name on either side throws. The
                    // outer catch then fails the whole heartbeat with BackendError.
                    var service = host.ServicesVersion.FirstOrDefault(s => s.Name.ToLower() == inputService.Name.ToLower());
                    if (service != null)
                    {
                        service.Name = inputService.Name;
                        service.Version = inputService.Version;
                        service.AvailableVersions = inputService.AvailableVersions;
                        // Only entries reported in this heartbeat get a new UpdatedAt. Unreported
                        // ones keep their old time, which shows how long ago each service was last
                        // seen.
                        service.UpdatedAt = _dateTimeProvider.UtcNow;
                    }
                    else
                    {
                        host.ServicesVersion.Add(new ServiceVersion
                        {
                            Name = inputService.Name,
                            Version = inputService.Version,
                            AvailableVersions = inputService.AvailableVersions,
                            UpdatedAt = _dateTimeProvider.UtcNow
                        });
                    }
                }
                // The list may be the same object after in-place edits, so the property is flagged
                // by hand. The flag is set whenever ServicesStatus was sent, even as an empty
                // list.
                _dbcontext.Entry(host).Property(x => x.ServicesVersion).IsModified = true;
            }

            // Snapshot of the raw payload. It includes fields that were blank and so were not
            // copied to the host above, and HostMetrics, which this method stores only in the
            // snapshot. It replaces the previous LastHeartBeat, so the host keeps only the latest
            // heartbeat.
            var hostHeartBeat = new HostHeartbeat
            {
                Architecture = input.Architecture,
                Distribution = input.Distribution,
                DistributionVersion = input.DistributionVersion,
                Kernel = input.Kernel,
                KernelVersion = input.KernelVersion,
                PythonVersion = input.PythonVersion,
                HostMetrics = input.HostMetrics,
                ServicesStatus = input.ServicesStatus?.ToEntity(),
                Date = _dateTimeProvider.UtcNow
            };

            _logger.LogDebug("updating host {FQND} last heartbeat", host.FQDN);

            host.LastHeartBeat = hostHeartBeat;

            _dbcontext.Entry(host).Property(x => x.LastHeartBeat).IsModified = true;

            // Without a services section there are no instances to update. The host changes are
            // saved and the call succeeds here, before the instance loop.
            if (input.ServicesStatus == null)
            {
                _logger.LogWarning("No services status data were provided in the heartbeat, skipping services update.");
                await _dbcontext.SaveChangesAsync();
                _logger.LogDebug("Exiting HandleHostHeartbeatAsync successfully");
                return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
            }

            // service: Suricata/Filebeat, Status: Active
            // instance: 1
            // metrics: {}
            foreach (var inputServiceStatus in input.ServicesStatus ?? new List<ServiceStatusInputDto>())
            {
                // instance: 1, Status: Active
                // metrics: {}

                foreach (var inputInstance in inputServiceStatus.Instances ?? new List<InstanceStatusInputDto>())
                {
                    // Matches on software name first, then either on the instance's stored Name
                    // or, for an unnamed instance, on its 1-based position among this host's
                    // instances of the same software name. Named instances count toward that
                    // position. Example: instances [named 'a', unnamed] of Suricata. The agent's
                    // '2' matches the unnamed one, and '1' matches nothing.
                    var instance = host.ServicesInstances.FirstOrDefault(i =>
                        i.TargetSoftwareName.ToLower() == inputServiceStatus.Name.ToLower() &&
                        (
                            (i.Name != null && i.Name.ToLower() == inputInstance.InstanceName.ToLower()) ||
                            (i.Name == null && (host.ServicesInstances.Where(x => x.TargetSoftwareName.ToLower() == inputServiceStatus.Name.ToLower()).ToList().IndexOf(i) + 1).ToString() == inputInstance.InstanceName)
                        )
                    );
                    // An unmatched instance is logged and skipped; it does not fail the heartbeat.
                    // Filebeat instances are expected to be missing from the database, so they log
                    // at debug level, while any other missing instance logs a warning.
                    if (instance == null)
                    {
                        // Both sides are lowered before comparing, so the service name matches
                        // Filebeat in any casing.
                        if (inputServiceStatus.Name.ToLower() == "Filebeat".ToLower())
                        {
                            _logger.LogDebug(
                                "{TargetSoftwareName} instance {Name} for Service {ServiceName} in Host {FQDN} not found in the database, this is expected, skipping it.",
                                "Filebeat",
                                inputInstance.InstanceName,
                                inputServiceStatus.Name,
                                host.FQDN);
                        }
                        else
                        {
                            _logger.LogWarning(
                                "Instance {Name} for Service {ServiceName} in Host {FQDN} not found in the database, skipping it.",
                                inputInstance.InstanceName,
                                inputServiceStatus.Name,
                                host.FQDN);
                        }
                        continue;
                    }

                    // Metrics are parsed only for IDS-type instances whose software name is
                    // Suricata, ignoring case. Status, uptime and UpdatedAt further down are set
                    // for every matched instance either way.
                    if (instance.TargetSoftwareType == SoftwareType.IDS && instance.TargetSoftwareName.ToLower() == "Suricata".ToLower())
                    {
                        // Any status other than 'active' (ignoring case) skips metrics parsing but
                        // still reaches the status update below. A null Status throws here,
                        // outside the inner try, and fails the whole heartbeat.
                        if (inputInstance.Status.ToLower() != "active")
                        {
                            _logger.LogDebug(
                                "Instance {InstanceName} of {ServiceName} service in Host {FQDN} is not active, skipping metrics parsing...",
                                inputInstance.InstanceName,
                                inputServiceStatus.Name,
                                host.FQDN);
                        }
                        else
                        {
                            // Contains parsing failures. A malformed metrics payload is logged as
                            // a warning, the instance keeps its previous rule counts and metrics,
                            // and the heartbeat goes on to the status update and the remaining
                            // instances.
                            try
                            {
                                _logger.LogDebug(
                                    "Parsing Suricata metrics for instance {InstanceName} of {ServiceName} service in Host {FQDN}...",
                                    inputInstance.InstanceName,
                                    inputServiceStatus.Name,
                                    host.FQDN);

                                // Metrics is turned into text and deserialized into the typed DTO.
                                // Blank text skips parsing entirely and leaves the stored counts
                                // and metrics untouched.
                                var metricsToParse = inputInstance.Metrics.ToString();
                                if (!string.IsNullOrWhiteSpace(metricsToParse))
                                {
                                    // Default JsonSerializer options apply. Property names in the
                                    // payload must therefore match the DTO's names or its
                                    // attributes exactly, including case.
                                    SuricataServiceMetricsDto? suricataServiceMetrics = JsonSerializer.Deserialize<SuricataServiceMetricsDto>(metricsToParse);

                                    // Rule counts are replaced only when the rules section is
                                    // present. Each getter result is cast to int before it is
                                    // stored.
                                    if (suricataServiceMetrics?.SuricataRulesStats != null)
                                    {
                                        instance.LoadedRules = (int)suricataServiceMetrics.GetLoadedRules();
                                        _dbcontext.Entry(instance).Property(x => x.LoadedRules).IsModified = true;

                                        instance.FailedRules = (int)suricataServiceMetrics.GetFailedRules();
                                        _dbcontext.Entry(instance).Property(x => x.FailedRules).IsModified = true;
                                    }
                                    else
                                    {
                                        _logger.LogDebug(
                                            "Suricata rules stats for instance {InstanceName} of {ServiceName} service in Host {FQDN} are empty, skipping it.",
                                            inputInstance.InstanceName,
                                            inputServiceStatus.Name,
                                            host.FQDN);
                                    }

                                    // When counters are present, the whole InstanceMetrics object
                                    // is replaced with a new one stamped with UtcNow; it is not
                                    // merged field by field. Without counters, the previous
                                    // metrics and their MetricsDate stay in place.
                                    if (suricataServiceMetrics?.SuricataCounters != null)
                                    {
                                        instance.Metrics = new InstanceMetrics
                                        {
                                            CapturedPacketsPerSecond = suricataServiceMetrics.GetCaptureKernelPacketsPerSecond(),
                                            TotalCapturedPackets = suricataServiceMetrics.GetTotalKernelPackets(),
                                            DroppedPacketsPerSecond = suricataServiceMetrics.GetDroppedKernelPacketsPerSecond(),
                                            TotalDroppedPackets = suricataServiceMetrics.GetTotalDroppedKernelPackets(),
                                            CaptureErrorsPerSecond = suricataServiceMetrics.GetCaptureErrorsPerSecond(),
                                            TotalCaptureErrors = suricataServiceMetrics.GetTotalCaptureErrors(),
                                            CapturedBytesPerSecond = suricataServiceMetrics.GetCapturedBytesPerSecond(),
                                            TotalCapturedBytes = suricataServiceMetrics.GetTotalCapturedBytes(),
                                            MetricsDate = _dateTimeProvider.UtcNow
                                        };
                                        _dbcontext.Entry(instance).Property(x => x.Metrics).IsModified = true;
                                    }
                                    else
                                    {
                                        _logger.LogDebug(
                                            "Suricata metrics for instance {InstanceName} of {ServiceName} service in Host {FQDN} are empty, skipping it.",
                                            inputInstance.InstanceName,
                                            inputServiceStatus.Name,
                                            host.FQDN);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                _logger.LogWarning(
                                    ex,
                                    "Error parsing Suricata metrics for instance {InstanceName} of {ServiceName} service in Host {FQDN}: {Msg}",
                                    inputInstance.InstanceName,
                                    inputServiceStatus.Name,
                                    host.FQDN,
                                    ex.Message);
                                _logger.LogDebug(ex, "Metrics data: {Metrics}", inputInstance.Metrics.ToString());
                            }
                        }
                    }
                    else
                    {
                        _logger.LogDebug(
                            "Service {ServiceName} in Host {FQDN} is not Suricata, skipping it.",
                            inputServiceStatus.Name,
                            host.FQDN);
                    }

                    // The reported status is stored as given, with its original casing. This
                    // happens for every matched instance, whether or not it is Suricata and
                    // whether or not its metrics parsed.
                    instance.ActualServiceStatus = inputInstance.Status;
                    _dbcontext.Entry(instance).Property(x => x.ActualServiceStatus).IsModified = true;

                    // "Uptime": "Tue 2024-04-30 15:27:36",
                    if (!string.IsNullOrWhiteSpace(inputInstance.Uptime))
                    {
                        // The text must match this pattern exactly: abbreviated English weekday,
                        // four-digit year, two-digit month and day, 24-hour hour and minute, then
                        // seconds with one or two digits. With the invariant culture and
                        // DateTimeStyles.None, no time zone is applied and the result has
                        // Unspecified kind. Text that does not match is logged, and the previous
                        // Uptime is kept.
                        string format = "ddd yyyy-MM-dd HH:mm:s";
                        if (DateTime.TryParseExact(inputInstance.Uptime, format, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime uptime))
                        {
                            instance.Uptime = uptime;
                            _dbcontext.Entry(instance).Property(x => x.Uptime).IsModified = true;
                        }
                        else
                        {
                            _logger.LogDebug(
                                "Could not parse uptime for instance {InstanceName} of {ServiceName} service in Host {FQDN}, uptime value: {Uptime}",
                                inputInstance.InstanceName,
                                inputServiceStatus.Name,
                                host.FQDN,
                                inputInstance.Uptime);
                        }
                    }
                    // Every matched instance gets a new UpdatedAt, even when its status, uptime
                    // and metrics did not change.
                    instance.UpdatedAt = _dateTimeProvider.UtcNow;
                    _dbcontext.Entry(instance).Property(x => x.UpdatedAt).IsModified = true;
                }
            }
            // One save commits the host fields, service versions, heartbeat snapshot and all
            // instance edits together. If it throws, the catch below returns BackendError.
            await _dbcontext.SaveChangesAsync();
            _logger.LogDebug("Exiting HandleHostHeartbeatAsync successfully");
            return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
        }
        catch (Exception ex)
        {
            // Any unexpected failure returns false with BackendError and a generic message. The
            // exception goes to the error log, and its full text to the debug log.
            _logger.LogError(ex, "Error in HandleHostHeartbeatAsync: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString());
            return new ServiceResponse<bool>(
                false,
                ResponseStatus.BackendError,
                "Unexpected error encountered while handling host heartbeat.");
        }
    }

    /// <summary>
    /// Builds the dataset list file for one indicator type, starting with a header comment line.
    /// FQDN indicators become 'base64(value),score' lines and SHA256 indicators become bare hash
    /// lines. A score of 0 means every score; any other value keeps only indicators whose score
    /// equals it. The text is cached for 60 minutes, and every success path stamps the instance's
    /// LastIndicatorsUpdate before returning.
    /// </summary>
    public async Task<ServiceResponse<string>> GetHostSuricataDatasetsIndicatorsFileAsync(
        HostRulesInputDto input,
        IndicatorType type,
        long score = 0)
    {
        try
        {
            _logger.LogDebug("Running GetHostSuricataDatasetsIndicatorsFileAsync with type: {Type} and score: {Score}",
                type,
                score > 0 ? score.ToString() : "All Scores");

            // Loaded tracked, unlike in the rule-file methods, because the resolved instance's
            // LastIndicatorsUpdate is written back on every success path.
            var host = await _dbcontext.Hosts
                .Where(h => h.ApiKey == input.APIKEY)
                .Include(h => h.ConfGroup)
                .Include(h => h.ServicesInstances)
                .FirstOrDefaultAsync();
            // A missing host or Suricata instance passes back its status code and message. The
            // method then ends without any database write.
            var hostSuricataInstanceServiceResponse = ValidateHostAndSuricataInstanceAsync(host, input.InstanceName);
            if (!hostSuricataInstanceServiceResponse.Success)
            {
                return new ServiceResponse<string>(false, hostSuricataInstanceServiceResponse.StatusCode, hostSuricataInstanceServiceResponse.Description);
            }

            var appSettingsServiceResponse = await _settingsService.GetAppSettingsAsync();
            if (!appSettingsServiceResponse.Success)
            {
                _logger.LogError("Could not get BrameRix settings.");
                return new ServiceResponse<string>(false, ResponseStatus.NotFound, "Could not get BrameRix settings.");
            }
            // With alerting disabled, the instance is still stamped as updated, and the body is a
            // single comment line with no entries. Reading .Value on a null setting throws, which
            // ends in the BackendError catch.
            if (!appSettingsServiceResponse.Data.IndicatorsAlertingIsEnabled.Value)
            {
                hostSuricataInstanceServiceResponse.Data.LastIndicatorsUpdate = _dateTimeProvider.UtcNow;
                _dbcontext.Entry(hostSuricataInstanceServiceResponse.Data).Property(x => x.LastIndicatorsUpdate).IsModified = true;
                await _dbcontext.SaveChangesAsync();
                _logger.LogDebug("Indicators Alerting is not Enabled.");
                return new ServiceResponse<string>(
                    success: true,
                    statusCode: ResponseStatus.Ok,
                    data: "#Disabled: Indicators Alerting is not Enabled");
            }

            // Get the last updated indicator for this type
            var lastUpdatedIndicator = await _dbcontext.Indicators
                .AsNoTracking()
                .Where(i => i.Type == type)
                .OrderByDescending(r => r.UpdatedAt)
                .FirstOrDefaultAsync();

            // The newest UpdatedAt among indicators of this type, regardless of status or score,
            // serves as the freshness mark for the cache test below. Null means no indicator of
            // this type exists yet.
            if (lastUpdatedIndicator == null)
            {
                _logger.LogDebug("could not get the last updated indicator for type: {Type}, look like system has no indicators added yet.", type);
            }
            else
            {
                _logger.LogDebug("last updated indicator for type: {Type} was at {UpdatedAt} with Id: {Id} , Value: {Value}", type, lastUpdatedIndicator.UpdatedAt, lastUpdatedIndicator.Id, lastUpdatedIndicator.Value);
            }

            // Only enabled indicators of the requested type are selected. The score filter is
            // added to the same query and runs in the database.
            var query = _dbcontext.Indicators
                .AsNoTracking()
                .Where(i => i.Status == IndicatorStatus.Enabled)
                .Where(i => i.Type == type);

            // Example: score 7 keeps only rows with Score equal to 7. Score 0 makes the first
            // clause true for every row, so all scores are returned.
            var indicators = await query.Where(i => score == 0 || i.Score == score).ToListAsync();

            if (indicators == null)
            {
                _logger.LogError("Could not retrieve enabled Datasets Indicators for type {Type} and score: {Score}.", type, score > 0 ? score.ToString() : "All Scores");
                return new ServiceResponse<string>(false, ResponseStatus.BackendError, $"Could not retrieve enabled Datasets Indicators for type {type} and score: {(score > 0 ? score.ToString() : "All Scores")}.");
            }

            _logger.LogDebug("{Count} Datasets Indicators for type: {Type} and score: {Score} were retrieved", indicators.Count, type, score > 0 ? score.ToString() : "All Scores");
            // The header always comes first, so even an empty result is a one-line file. Example:
            // type FQDN with score 0 gives a header ending in 'type: FQDN and score: All Scores'.
            var indicatorListFileContent = $"#BrameRix Auto-generated Datasets Indicators for type: {type} and score: {(score > 0 ? score.ToString() : "All Scores")}" + Environment.NewLine;

            // This means this type of IOC is disabled or we did not get any results.
            if (indicators.Count == 0)
            {
                // With no matching indicators, the header-only text is returned and nothing is
                // cached, but the instance is still stamped.
                hostSuricataInstanceServiceResponse.Data.LastIndicatorsUpdate = _dateTimeProvider.UtcNow;
                _dbcontext.Entry(hostSuricataInstanceServiceResponse.Data).Property(x => x.LastIndicatorsUpdate).IsModified = true;
                await _dbcontext.SaveChangesAsync();
                _logger.LogDebug("Exiting GetHostSuricataDatasetsIndicatorsFileAsync with empty response since there is no indicators to work with.");
                return new ServiceResponse<string>(
                    success: true,
                    statusCode: ResponseStatus.Ok,
                    data: indicatorListFileContent);
            }

            // The key combines the indicator type, the requested score and the host's
            // configuration group id. Hosts in the same group share one entry, and the instance
            // name is not part of the key.
            string cacheEntryName = $"cachedDatasetsIndicators_{type}_score{score}_confgroup{host?.ConfGroup.Id}";
            _logger.LogDebug("cache entry name is: {Name}", cacheEntryName);

            if (_cache.TryGetValue(cacheEntryName, out CachedIndicatorsEntryDto? cachedIndicatorsFileContent))
            {
                _logger.LogDebug("found cached entry, if it meets the conditions, then we return it.");

                // A cached file is reused only if it was created after the newest indicator update
                // of this type and holds as many enabled indicators as the fresh query returned.
                // Example: cached after the last update with 40 entries, query returns 40, so it
                // is reused; a query of 39 rebuilds the file.
                if (cachedIndicatorsFileContent?.CreatedAt > lastUpdatedIndicator?.UpdatedAt)
                {
                    _logger.LogDebug("cached entry have been created after last indicator were updated, cache entry created at {CreatedAt} and last indicator was updated at {UpdatedAt}", cachedIndicatorsFileContent.CreatedAt, lastUpdatedIndicator.UpdatedAt);
                    // The count is compared only after the time test passes. A count mismatch
                    // falls through to a rebuild, which then overwrites this entry.
                    if (cachedIndicatorsFileContent.NumEnabledIndicators == indicators.Count)
                    {
                        _logger.LogDebug("number of enabled indicators ({Count}) is equal to number of cached indicators ({NumEnabledIndicators})", indicators.Count, cachedIndicatorsFileContent.NumEnabledIndicators);
                        _logger.LogDebug("returning cached entry since it passed all checks.");

                        hostSuricataInstanceServiceResponse.Data.LastIndicatorsUpdate = _dateTimeProvider.UtcNow;
                        _dbcontext.Entry(hostSuricataInstanceServiceResponse.Data).Property(x => x.LastIndicatorsUpdate).IsModified = true;
                        await _dbcontext.SaveChangesAsync();

                        _logger.LogDebug("Exiting GetHostSuricataDatasetsIndicatorsFileAsync successfully");
                        return new ServiceResponse<string>(
                            success: true,
                            statusCode: ResponseStatus.Ok,
                            data: cachedIndicatorsFileContent.FinalIndicatorsString);
                    }
                    else
                    {
                        _logger.LogDebug("cached entry number of enabled indicators ({Count}) is NOT equal to number of cached indicators ({NumEnabledIndicators}), ignoring it...", indicators.Count, cachedIndicatorsFileContent.NumEnabledIndicators);
                    }
                }
                else
                {
                    _logger.LogDebug("cached entry is created ({CreatedAt}) before last indicator were updated ({UpdatedAt}), ignoring it...", cachedIndicatorsFileContent?.CreatedAt, lastUpdatedIndicator?.UpdatedAt);
                }
            }
            else
            {
                _logger.LogDebug("no cached entry found.");
            }

            _logger.LogDebug("creating new cached entry for indicators.");
            long index = 1;

            // Lines are appended in query order. Blank values are skipped. A type other than FQDN
            // or SHA256 only logs a warning per indicator, leaving just the header. FQDN values
            // are UTF-8 encoded and then base64 encoded: value 'a.b' with score 5 becomes
            // 'YS5i,5'.
            indicators.ForEach(i =>
            {
                if (!string.IsNullOrWhiteSpace(i.Value))
                {
                    try
                    {
                        if (type == IndicatorType.FQDN)
                        {
                            indicatorListFileContent +=
                                $"{Convert.ToBase64String(Encoding.UTF8.GetBytes(i.Value))}," +
                                $"{i.Score}" +
                                Environment.NewLine;
                        }
                        else if (type == IndicatorType.SHA256)
                        {
                            // SHA256 lines hold only the value. The score is carried instead by
                            // which per-score file the caller requested, matching the per-score
                            // hash-list names in the dataset rules.
                            indicatorListFileContent +=
                                $"{i.Value}" +
                                Environment.NewLine;
                        }
                        else
                        {
                            _logger.LogWarning(
                                "Unsupported type: {Type} for indicator with id: {Id}, and value: {Value}",
                                type,
                                i.Id,
                                i.Value);
                        }
                    }
                    catch (Exception ex)
                    {
                        // An error on one indicator is logged, and that indicator is left out. The
                        // rest of the file is still built and cached.
                        _logger.LogWarning(ex, "Error in GetHostSuricataDatasetsIndicatorsFileAsync, error: {Msg}", ex.Message);
                    }
                }
                index++;
            });
            _logger.LogDebug("creating the cached entry.");
            // Stores the creation time and the indicator count that the reuse test compares,
            // together with the finished text returned to later callers.
            var cacheEntry = new CachedIndicatorsEntryDto
            {
                CreatedAt = _dateTimeProvider.UtcNow,
                NumEnabledIndicators = indicators.Count,
                FinalIndicatorsString = indicatorListFileContent
            };

            _logger.LogDebug("creating the cached entry with {Count} enabled indicators", indicators.Count);
            _logger.LogDebug("cached entry will expire in 60 minutes from now");

            // Absolute expiry removes the entry 60 minutes after it is set, however often it is
            // read. This caps how long a file can be served, apart from the freshness and count
            // checks.
            var cacheEntryOptions = new MemoryCacheEntryOptions()
                .SetAbsoluteExpiration(TimeSpan.FromMinutes(60));

            _logger.LogDebug("saving cache entry with name: {Name}.", cacheEntryName);
            // Set replaces any stale entry under the same key, including one rejected by the
            // checks above.
            _cache.Set(cacheEntryName, cacheEntry, cacheEntryOptions);

            // The stamp is written only after the text is complete and cached. An exception before
            // this point leaves LastIndicatorsUpdate unchanged.
            hostSuricataInstanceServiceResponse.Data.LastIndicatorsUpdate = _dateTimeProvider.UtcNow;
            _dbcontext.Entry(hostSuricataInstanceServiceResponse.Data).Property(x => x.LastIndicatorsUpdate).IsModified = true;
            await _dbcontext.SaveChangesAsync();

            _logger.LogDebug("Exiting GetHostSuricataDatasetsIndicatorsFileAsync successfully");
            return new ServiceResponse<string>(
                success: true,
                statusCode: ResponseStatus.Ok,
                data: indicatorListFileContent);

        }
        catch (Exception ex)
        {
            // Any failure, including during the save, returns BackendError with a generic message.
            // Nothing is rethrown.
            _logger.LogError(ex, "Error in GetHostSuricataDatasetsIndicatorsFileAsync: {Msg}", ex.Message);
            return new ServiceResponse<string>(
                false,
                ResponseStatus.BackendError,
                "Unexpected error encountered while trying to generate suricata ip reputation list file.");
        }
    }

    /// <summary>
    /// Generates dataset-based alert rules. For each score from 1 to 10, FQDN rules are emitted for
    /// DNS queries, HTTP GET, HTTP POST, other HTTP methods and TLS SNI, as the alert settings
    /// allow. Then, for scores that have enabled SHA256 indicators, file download and upload rules
    /// are emitted per file-carrying protocol. The instance is validated, but nothing is cached or
    /// written to the database.
    /// </summary>
    public async Task<ServiceResponse<string>> GetHostSuricataDatasetsRulesFileAsync(HostRulesInputDto input)
    {
        try
        {
            _logger.LogDebug("Running GetHostSuricataDatasetsRulesFileAsync");

            // A read-only load: this method stamps no timestamp on the host or instance.
            var host = await _dbcontext.Hosts
                .AsNoTracking()
                .Where(h => h.ApiKey == input.APIKEY)
                .Include(h => h.ConfGroup)
                .Include(h => h.ServicesInstances)
                .FirstOrDefaultAsync();

            var hostSuricataInstanceServiceResponse = ValidateHostAndSuricataInstanceAsync(host, input.InstanceName);
            if (!hostSuricataInstanceServiceResponse.Success)
            {
                return new ServiceResponse<string>(false, hostSuricataInstanceServiceResponse.StatusCode, hostSuricataInstanceServiceResponse.Description);
            }

            var appSettingsServiceResponse = await _settingsService.GetAppSettingsAsync();
            if (!appSettingsServiceResponse.Success)
            {
                _logger.LogError("Could not get BrameRix settings.");
                return new ServiceResponse<string>(false, ResponseStatus.NotFound, "Could not get BrameRix settings.");
            }
            // Unlike the indicator-list methods, the disabled path here returns without stamping
            // the instance.
            if (!appSettingsServiceResponse.Data.IndicatorsAlertingIsEnabled.Value)
            {
                _logger.LogDebug("Indicators Alerting is not Enabled.");
                return new ServiceResponse<string>(
                    success: true,
                    statusCode: ResponseStatus.Ok,
                    data: "#Disabled: Indicators Alerting is not Enabled");
            }

            // These counts of enabled SHA256 indicators per score decide which scores get
            // file-hash rules below. FQDN rules are emitted for every score from 1 to 10 whether
            // or not FQDN indicators exist.
            var query = _dbcontext.Indicators
                .AsNoTracking()
                .Where(i => i.Status == IndicatorStatus.Enabled)
                .Where(i => i.Type == IndicatorType.SHA256);

            // if there are indicators with specific score, return rule to generate an alert for it. (sha25 alerting are not customization by user, its global setting)
            var ScoreGroup = await query
                .GroupBy(i => i.Score)
                .Select(g => new { score = g.Key, count = g.Count() }) // Select the group key and count
                .ToListAsync();

            /* 
             * flow:to_server; bramerix specific, this means outbound connections.
             */
            var suricataOutboundIOCRulesList = new StringBuilder(
                "#BrameRix Auto-generated Datasets Rules");
            suricataOutboundIOCRulesList.AppendLine();

            // SIDs start at this base and rise by one per emitted rule, in emission order. The
            // same settings and score distribution therefore always yield the same SIDs, and
            // turning a setting on or off shifts every later SID. Example: DNS and HTTP on, TLS
            // off, no SHA256 data gives four rules per score, so score 1 uses 1950000 to 1950003
            // and score 2 starts at 1950004.
            long generatedDatasetsSidIndex = 1_950_000;

            // The placeholders are filled per score by Replace. datarep checks whether the
            // reputation stored for a matched name in the list file equals the rule's score, so
            // each score needs its own rule. The list's 'base64,score' lines are what
            // GetHostSuricataDatasetsIndicatorsFileAsync produces for FQDN.
            string matchFQDNinDNSQueryToMaliciousFQDNsDatarepMsg = "alert dns $HOME_NET any -> any any (msg:\"ThreatIntel: Outbound DNS Query to Malicious FQDN\"; dns.query; datarep:bramerix-fqdn-indicators,==,{{INDICATOR_SCORE}}, load {{INSTANCE_DATASETS_DIR}}/bramerix_fqdn_indicators.list, type string, memcap 64mb, hashsize 1000000; priority: {{INDICATOR_SCORE}}; classtype: trojan-activity; target: src_ip;sid:{{GENERATED_SID}}; rev:1;)";


            string httpGetRequestToMaliciousFQDNsDatarepMsg = "alert http $HOME_NET any -> $EXTERNAL_NET any (msg:\"ThreatIntel: Outbound HTTP GET Request to Malicious FQDN\"; flow: established,to_server; http.method; content:\"GET\"; http.host; datarep:bramerix-fqdn-indicators,==,{{INDICATOR_SCORE}}, load {{INSTANCE_DATASETS_DIR}}/bramerix_fqdn_indicators.list, type string, memcap 64mb, hashsize 1000000; priority: {{INDICATOR_SCORE}}; classtype: trojan-activity; target: src_ip;sid:{{GENERATED_SID}}; rev:1;)";
            string httpPostRequestToMaliciousFQDNsDatarepMsg = "alert http $HOME_NET any -> $EXTERNAL_NET any (msg:\"ThreatIntel: Outbound HTTP POST Request to Malicious FQDN\"; flow: established,to_server; http.method; content:\"POST\"; http.host; datarep:bramerix-fqdn-indicators,==,{{INDICATOR_SCORE}}, load {{INSTANCE_DATASETS_DIR}}/bramerix_fqdn_indicators.list, type string, memcap 64mb, hashsize 1000000; priority: {{INDICATOR_SCORE}}; classtype: trojan-activity; target: src_ip;sid:{{GENERATED_SID}}; rev:1;)";
            // The negated contents match only methods that are neither GET nor POST. Together, the
            // three HTTP rules cover each request method exactly once.
            string httpRequestToMaliciousFQDNsDatarepMsg = "alert http $HOME_NET any -> $EXTERNAL_NET any (msg:\"ThreatIntel: Outbound HTTP Request to Malicious FQDN\"; flow: established,to_server; http.method; content:!\"GET\"; content:!\"POST\"; http.host; datarep:bramerix-fqdn-indicators,==,{{INDICATOR_SCORE}}, load {{INSTANCE_DATASETS_DIR}}/bramerix_fqdn_indicators.list, type string, memcap 64mb, hashsize 1000000; priority: {{INDICATOR_SCORE}}; classtype: trojan-activity; target: src_ip;sid:{{GENERATED_SID}}; rev:1;)";

            string tlsSNIMatchFQDN = "alert tls $HOME_NET any -> $EXTERNAL_NET any (msg:\"ThreatIntel: Outbound TLS Connection to Malicious FQDN (tls.sni)\"; flow: established,to_server; tls.sni; datarep:bramerix-fqdn-indicators,==,{{INDICATOR_SCORE}}, load {{INSTANCE_DATASETS_DIR}}/bramerix_fqdn_indicators.list, type string, memcap 64mb, hashsize 1000000; priority: {{INDICATOR_SCORE}}; classtype: trojan-activity; target: src_ip;sid:{{GENERATED_SID}}; rev:1;)";

            // (flow: established,from_server; is used for normal download since we are looking for the server to be the downloader)
            // (flow: established,to_server; is used for upload direction since we are alerting on outbound connections from our network to the internet)

            for (int score = 1; score <= 10; ++score)
            {
                // Each enabled rule takes the current SID and then advances it, so the order of
                // these blocks fixes which rule gets which SID. All three HTTP rules share the
                // AlertOnHttpRequestsToMaliciousFQDNs setting.
                if (appSettingsServiceResponse.Data.AlertOnDNSQueriesToMaliciousFQDNs.Value)
                {
                    // The datasets directory is built from the instance name in the request, not
                    // the stored name. An unnamed instance requested as '1' therefore gets the
                    // directory instance-1.
                    var suricataIOCLine = matchFQDNinDNSQueryToMaliciousFQDNsDatarepMsg
                        .Replace("{{INDICATOR_SCORE}}", score.ToString())
                        .Replace("{{GENERATED_SID}}", generatedDatasetsSidIndex.ToString())
                        .Replace("{{INSTANCE_DATASETS_DIR}}", $"/etc/suricata/instance-{input.InstanceName}/datasets");

                    generatedDatasetsSidIndex++;
                    suricataOutboundIOCRulesList.AppendLine(
                        $"# Auto-generated by BrameRix: Alert on Outbound connections from $HOME_NET to any matching FQDN IOC in DNS Query with Score = {score}");
                    suricataOutboundIOCRulesList.AppendLine(
                        suricataIOCLine);
                    _logger.LogDebug("Added IDS Rule to alert on DNS Queries to Malicious FQDNs since AlertOnDNSQueriesToMaliciousFQDNs is set to true");
                }

                if (appSettingsServiceResponse.Data.AlertOnHttpRequestsToMaliciousFQDNs.Value)
                {
                    var suricataIOCLine = httpGetRequestToMaliciousFQDNsDatarepMsg
                        .Replace("{{INDICATOR_SCORE}}", score.ToString())
                        .Replace("{{GENERATED_SID}}", generatedDatasetsSidIndex.ToString())
                        .Replace("{{INSTANCE_DATASETS_DIR}}", $"/etc/suricata/instance-{input.InstanceName}/datasets");

                    generatedDatasetsSidIndex++;
                    suricataOutboundIOCRulesList.AppendLine(
                        $"# Auto-generated by BrameRix: Alert on Outbound HTTP GET Requests from $HOME_NET to $EXTERNAL_NET matching FQDN IOC with HTTP Host field and Score = {score}");
                    suricataOutboundIOCRulesList.AppendLine(
                        suricataIOCLine);
                    _logger.LogDebug("Added IDS Rule to alert on HTTP GET Requests to Malicious FQDNs since AlertOnHttpRequestsToMaliciousFQDNs is set to true");
                }

                if (appSettingsServiceResponse.Data.AlertOnHttpRequestsToMaliciousFQDNs.Value)
                {
                    var suricataIOCLine = httpPostRequestToMaliciousFQDNsDatarepMsg
                        .Replace("{{INDICATOR_SCORE}}", score.ToString())
                        .Replace("{{GENERATED_SID}}", generatedDatasetsSidIndex.ToString())
                        .Replace("{{INSTANCE_DATASETS_DIR}}", $"/etc/suricata/instance-{input.InstanceName}/datasets");

                    generatedDatasetsSidIndex++;
                    suricataOutboundIOCRulesList.AppendLine(
                        $"# Auto-generated by BrameRix: Alert on Outbound HTTP POST Requests from $HOME_NET to $EXTERNAL_NET matching FQDN IOC with HTTP Host field and Score = {score}");
                    suricataOutboundIOCRulesList.AppendLine(
                        suricataIOCLine);
                    _logger.LogDebug("Added IDS Rule to alert on HTTP POST Requests to Malicious FQDNs since AlertOnHttpRequestsToMaliciousFQDNs is set to true");
                }

                if (appSettingsServiceResponse.Data.AlertOnHttpRequestsToMaliciousFQDNs.Value)
                {
                    var suricataIOCLine = httpRequestToMaliciousFQDNsDatarepMsg
                        .Replace("{{INDICATOR_SCORE}}", score.ToString())
                        .Replace("{{GENERATED_SID}}", generatedDatasetsSidIndex.ToString())
                        .Replace("{{INSTANCE_DATASETS_DIR}}", $"/etc/suricata/instance-{input.InstanceName}/datasets");

                    generatedDatasetsSidIndex++;
                    suricataOutboundIOCRulesList.AppendLine(
                        $"# Auto-generated by BrameRix: Alert on Outbound HTTP Requests from $HOME_NET to $EXTERNAL_NET matching FQDN IOC with HTTP Host field and Score = {score}");
                    suricataOutboundIOCRulesList.AppendLine(
                        suricataIOCLine);
                    _logger.LogDebug("Added IDS Rule to alert on HTTP Requests (neither GET nor POST) to Malicious FQDNs since AlertOnHttpRequestsToMaliciousFQDNs is set to true");
                }
                if (appSettingsServiceResponse.Data.AlertOnTlsConnectionsToMaliciousFQDNs.Value)
                {
                    var suricataIOCLine = tlsSNIMatchFQDN
                        .Replace("{{INDICATOR_SCORE}}", score.ToString())
                        .Replace("{{GENERATED_SID}}", generatedDatasetsSidIndex.ToString())
                        .Replace("{{INSTANCE_DATASETS_DIR}}", $"/etc/suricata/instance-{input.InstanceName}/datasets");

                    generatedDatasetsSidIndex++;
                    suricataOutboundIOCRulesList.AppendLine(
                        $"# Auto-generated by BrameRix: Alert on Outbound TLS Connections from $HOME_NET to $EXTERNAL_NET matching FQDN IOC with TLS SNI field and Score = {score}");
                    suricataOutboundIOCRulesList.AppendLine(
                        suricataIOCLine);
                    _logger.LogDebug("Added IDS Rule to alert on TLS Connections to Malicious FQDNs since AlertOnTlsConnectionsToMaliciousFQDNs is set to true");
                }

                // Six protocols, each with up to one download rule and one upload rule, give at
                // most 12 file rules per score that has SHA256 indicators.
                List<string> suricataProtocolsThatContainFiles = new List<string>() { "HTTP", "HTTP2", "SMTP", "FTP-DATA", "NFS", "SMB" };
                // see: https://suricata.readthedocs.io/en/latest/rules/file-keywords.html#filemagic

                var hasIndicatorsWithThisScore = ScoreGroup.Any(g => g.score == score && g.count > 0);
                // The presence check comes from the database grouping. A score with no enabled
                // SHA256 indicators gets no file rules, only debug log lines.
                foreach (var protocol in suricataProtocolsThatContainFiles)
                {
                    if (hasIndicatorsWithThisScore)
                    {
                        if (appSettingsServiceResponse.Data.AlertOnMaliciousFilesDownloads.Value)
                        {
                            // In the interpolated string, doubled braces produce the literal
                            // double-brace placeholders, which the Replace calls then fill. Hash
                            // matching uses one list per score rather than datarep. These are the
                            // bare-hash files of GetHostSuricataDatasetsIndicatorsFileAsync for
                            // SHA256 with that score. Only SMTP omits from_server.
                            var alertLine = $"alert {protocol.ToLower()} any any -> any any (msg:\"ThreatIntel: Malicious File Downloaded over {protocol}\"; flow: established{(protocol.ToLower() != "smtp" ? ",from_server" : "")}; filesha256:{{{{INSTANCE_DATASETS_DIR}}}}/bramerix_sha256_indicators_score{{{{INDICATOR_SCORE}}}}.list; priority: {{{{INDICATOR_SCORE}}}}; classtype: trojan-activity; target: dest_ip;sid:{{{{GENERATED_SID}}}}; rev:1;)";

                            var suricataIOCLine = alertLine
                                .Replace("{{INDICATOR_SCORE}}", score.ToString())
                                .Replace("{{GENERATED_SID}}", generatedDatasetsSidIndex.ToString())
                                .Replace("{{INSTANCE_DATASETS_DIR}}", $"/etc/suricata/instance-{input.InstanceName}/datasets");

                            generatedDatasetsSidIndex++;
                            suricataOutboundIOCRulesList.AppendLine(
                                $"# Auto-generated by BrameRix: Alert on Malicious Files Downloaded over {protocol} Protocol using SHA256 Hash with Score = {score}");
                            suricataOutboundIOCRulesList.AppendLine(
                                suricataIOCLine);
                            _logger.LogDebug("Added IDS Rule to alert on Malicious Files Downloads since AlertOnMaliciousFilesDownloads is set to true");
                        }
                    }
                    else
                    {
                        _logger.LogDebug("BrameRix has no SHA256 indicators with score: {Score}, skipping adding rule to alert on Malicious Files Downloads over {Protocol}.", score, protocol);
                    }

                    if (hasIndicatorsWithThisScore)
                    {
                        if (appSettingsServiceResponse.Data.AlertOnMaliciousFilesUploads.Value)
                        {
                            // Upload rules use to_server for every protocol, SMTP included, so
                            // only the download rules depend on the protocol.
                            var alertLine = $"alert {protocol.ToLower()} any any -> any any (msg:\"ThreatIntel: Malicious File Uploaded over {protocol}\"; flow: established,to_server; filesha256:{{{{INSTANCE_DATASETS_DIR}}}}/bramerix_sha256_indicators_score{{{{INDICATOR_SCORE}}}}.list; priority: {{{{INDICATOR_SCORE}}}}; classtype: trojan-activity; target: dest_ip;sid:{{{{GENERATED_SID}}}}; rev:1;)";

                            var suricataIOCLine = alertLine
                                .Replace("{{INDICATOR_SCORE}}", score.ToString())
                                .Replace("{{GENERATED_SID}}", generatedDatasetsSidIndex.ToString())
                                .Replace("{{INSTANCE_DATASETS_DIR}}", $"/etc/suricata/instance-{input.InstanceName}/datasets");

                            generatedDatasetsSidIndex++;
                            suricataOutboundIOCRulesList.AppendLine(
                                $"# Auto-generated by BrameRix: Alert on Malicious Files Uploaded over {protocol} Protocol using SHA256 Hash with Score = {score}");
                            suricataOutboundIOCRulesList.AppendLine(
                                suricataIOCLine);
                            _logger.LogDebug("Added IDS Rule to alert on Malicious Files Uploads since AlertOnMaliciousFilesUploads is set to true");
                        }
                    }
                    else
                    {
                        _logger.LogDebug("BrameRix has no SHA256 indicators with score: {Score}, skipping adding rule to alert on Malicious Files Uploads over {Protocol}.", score, protocol);
                    }
                }
            }


            _logger.LogDebug("Exiting GetHostSuricataDatasetsRulesFileAsync successfully");
            // The StringBuilder text is returned directly: the header line followed by a comment
            // line and a rule line for each emitted rule.
            return new ServiceResponse<string>(
                success: true,
                statusCode: ResponseStatus.Ok,
                data: suricataOutboundIOCRulesList.ToString());
        }
        catch (Exception ex)
        {
            // Any failure returns BackendError with a generic message. No instance stamp is
            // involved, because this method writes nothing.
            _logger.LogError(ex, "Error in GetHostSuricataDatasetsRulesFileAsync: {Msg}", ex.Message);
            return new ServiceResponse<string>(
                false,
                ResponseStatus.BackendError,
                "Unexpected error encountered while trying to generate IP Reputation Rules file.");
        }
    }

    /// <summary>
    /// Builds the IP reputation categories file in 'id,short name,description' form. There is one
    /// line per distinct source name among enabled IP and IP_PORT indicators, sorted by name,
    /// followed by two fixed categories: observed in multiple sources, and no source. Example:
    /// sources Beta and Alpha give ids 1 Alpha, 2 Beta, 3 multiple sources, 4 no source.
    /// </summary>
    public async Task<ServiceResponse<string>> GetHostSuricataIPrepCategoriesFileAsync(HostRulesInputDto input)
    {
        try
        {
            _logger.LogDebug("Running GetHostSuricataIPrepCategoriesFileAsync");

            var host = await _dbcontext.Hosts
                .AsNoTracking()
                .Where(h => h.ApiKey == input.APIKEY)
                .Include(h => h.ConfGroup)
                .Include(h => h.ServicesInstances)
                .FirstOrDefaultAsync();

            // The instance is resolved only to validate the request. The categories do not depend
            // on the host or instance, and nothing is stamped.
            var hostSuricataInstanceServiceResponse = ValidateHostAndSuricataInstanceAsync(host, input.InstanceName);
            if (!hostSuricataInstanceServiceResponse.Success)
            {
                return new ServiceResponse<string>(false, hostSuricataInstanceServiceResponse.StatusCode, hostSuricataInstanceServiceResponse.Description);
            }

            var appSettingsServiceResponse = await _settingsService.GetAppSettingsAsync();
            if (!appSettingsServiceResponse.Success)
            {
                _logger.LogError("Could not get BrameRix settings.");
                return new ServiceResponse<string>(false, ResponseStatus.NotFound, "Could not get BrameRix settings.");
            }
            if (!appSettingsServiceResponse.Data.IndicatorsAlertingIsEnabled.Value)
            {
                _logger.LogDebug("Indicators Alerting is not Enabled.");
                return new ServiceResponse<string>(
                    success: true,
                    statusCode: ResponseStatus.Ok,
                    data: "#Disabled: Indicators Alerting is not Enabled");
            }

            var query = _dbcontext.Indicators
                .AsNoTracking()
                .Where(i => i.Status == IndicatorStatus.Enabled)
                .Where(i => i.Type == IndicatorType.IP || i.Type == IndicatorType.IP_PORT);

            // Only each indicator's Sources collection is fetched. The names from all sources are
            // flattened, made distinct and ordered with the default string comparer. The IP
            // reputation indicators and rules methods repeat these same steps to get matching ids.
            var indicators = await query.Select(i => i.Sources).ToListAsync();
            var categoriesList = indicators.SelectMany(s => s.Select(x => x.Name)).Distinct().OrderBy((c) => c);
            if (indicators == null || categoriesList == null)
            {
                _logger.LogError("Could not retrieve IP Reputation Categories.");
                return new ServiceResponse<string>(false, ResponseStatus.BackendError, "Could not retrieve IP Reputation Categories.");
            }

            _logger.LogDebug("{Count} dynamic category found", categoriesList.Count());
            var categoriesCsvFileContent = new StringBuilder(
                "#BrameRix Auto-generated IP Reputation Categories");
            categoriesCsvFileContent.AppendLine();

            // append dynamic categories.
            long iprepCategoryIndex = 1;
            // The two fixed categories always come last, so their ids are the distinct source
            // count plus 1 and plus 2. GetHostSuricataIPrepIndicatorsFileAsync assigns exactly
            // these values to multi-source and source-less indicators.
            List<string> ipRepCategories = [.. categoriesList, "BrameRix Indicator observed in multiple sources", "BrameRix Indicator"];
            foreach (var name in ipRepCategories)
            {
                // Ids and short names both come from the running index. Example: the first sorted
                // name gets id 1 and a short name ending in _category_1, which is the name the IP
                // reputation rules refer to.
                categoriesCsvFileContent.AppendLine($"{iprepCategoryIndex},bramerix_ioc_category_{iprepCategoryIndex},{name}");
                iprepCategoryIndex++;
            }

            _logger.LogDebug("Exiting GetHostSuricataIPrepCategoriesFileAsync successfully");
            return new ServiceResponse<string>(
                success: true,
                statusCode: ResponseStatus.Ok,
                data: categoriesCsvFileContent.ToString());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in GetHostSuricataIPrepCategoriesFileAsync: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString());
            return new ServiceResponse<string>(
                false,
                ResponseStatus.BackendError,
                "Unexpected error encountered while trying to generate IP Reputation Categories file.");
        }
    }

    /// <summary>
    /// Builds the IP reputation list with one 'address,category id,score' line per enabled IP or
    /// IP_PORT indicator. The category id follows the categories file, and the score is the
    /// indicator's own. A score of 0 includes every score. The text is cached for 60 minutes, and
    /// every success path stamps the instance's LastIndicatorsUpdate.
    /// </summary>
    public async Task<ServiceResponse<string>> GetHostSuricataIPrepIndicatorsFileAsync(HostRulesInputDto input, long score = 0)
    {
        try
        {
            _logger.LogDebug("Running GetHostSuricataIPrepIndicatorsFileAsync with score: {Score}", score > 0 ? score.ToString() : "All Scores");

            var host = await _dbcontext.Hosts
                .Where(h => h.ApiKey == input.APIKEY)
                .Include(h => h.ConfGroup)
                .Include(h => h.ServicesInstances)
                .FirstOrDefaultAsync();
            var hostSuricataInstanceServiceResponse = ValidateHostAndSuricataInstanceAsync(host, input.InstanceName);
            if (!hostSuricataInstanceServiceResponse.Success)
            {
                return new ServiceResponse<string>(false, hostSuricataInstanceServiceResponse.StatusCode, hostSuricataInstanceServiceResponse.Description);
            }

            var appSettingsServiceResponse = await _settingsService.GetAppSettingsAsync();
            if (!appSettingsServiceResponse.Success)
            {
                _logger.LogError("Could not get BrameRix settings.");
                return new ServiceResponse<string>(false, ResponseStatus.NotFound, "Could not get BrameRix settings.");
            }
            if (!appSettingsServiceResponse.Data.IndicatorsAlertingIsEnabled.Value)
            {
                hostSuricataInstanceServiceResponse.Data.LastIndicatorsUpdate = _dateTimeProvider.UtcNow;
                _dbcontext.Entry(hostSuricataInstanceServiceResponse.Data).Property(x => x.LastIndicatorsUpdate).IsModified = true;
                await _dbcontext.SaveChangesAsync();
                _logger.LogDebug("Indicators Alerting is not Enabled.");
                return new ServiceResponse<string>(
                    success: true,
                    statusCode: ResponseStatus.Ok,
                    data: "#Disabled: Indicators Alerting is not Enabled");
            }

            // Get the last updated indicator
            var lastUpdatedIndicator = await _dbcontext.Indicators.AsNoTracking().OrderByDescending(r => r.UpdatedAt).FirstOrDefaultAsync();
            // Unlike the datasets list, the freshness mark here is the newest UpdatedAt across
            // indicators of every type and status. An update to any indicator makes an older
            // cached entry fail the time test.
            if (lastUpdatedIndicator == null)
            {
                _logger.LogDebug("could not get the last updated indicator, look like system has no indicators added yet.");
            }
            else
            {
                _logger.LogDebug("last updated indicator was at {UpdatedAt} with Id: {Id} , Value: {Value}", lastUpdatedIndicator.UpdatedAt, lastUpdatedIndicator.Id, lastUpdatedIndicator.Value);
            }

            var query = _dbcontext.Indicators
                .AsNoTracking()
                .Where(i => i.Status == IndicatorStatus.Enabled)
                .Where(i => i.Type == IndicatorType.IP || i.Type == IndicatorType.IP_PORT);

            var indicators = await query.Where(i => score == 0 || i.Score == score).ToListAsync();
            // Categories come from the query without the score filter, so ids match the categories
            // file even when only one score is requested.
            var categoriesList = (await query.Select(i => i.Sources).ToListAsync()).SelectMany(s => s.Select(x => x.Name)).Distinct().OrderBy((c) => c);
            if (indicators == null)
            {
                _logger.LogError("Could not retrieve enabled IPRep Indicators.");
                return new ServiceResponse<string>(false, ResponseStatus.BackendError, "Could not retrieve enabled IPRep Indicators.");
            }

            _logger.LogDebug("{Count} IP Rep Indicators with score: {Score} were retrieved", indicators.Count, score > 0 ? score.ToString() : "All Scores");
            string IpRepIndicatorListFileContent = "#BrameRix Auto-generated IP Reputation Indicators with score: " + (score > 0 ? score.ToString() : "All Scores") + Environment.NewLine;

            // This means this type of IOC is disabled or we did not get any results.
            if (indicators.Count == 0)
            {
                hostSuricataInstanceServiceResponse.Data.LastIndicatorsUpdate = _dateTimeProvider.UtcNow;
                _dbcontext.Entry(hostSuricataInstanceServiceResponse.Data).Property(x => x.LastIndicatorsUpdate).IsModified = true;
                await _dbcontext.SaveChangesAsync();
                _logger.LogDebug("Exiting GetHostSuricataIPrepIndicatorsFileAsync with empty response since there is no indicators to work with.");
                return new ServiceResponse<string>(
                    success: true,
                    statusCode: ResponseStatus.Ok,
                    data: IpRepIndicatorListFileContent);
            }

            // The key has no indicator type, only the requested score and the configuration group.
            // Hosts in the same group share the entry.
            string cacheEntryName = $"cachedIPRepIndicators_score{score}_confgroup{host?.ConfGroup.Id}";
            _logger.LogDebug("cache entry name is: {Name}", cacheEntryName);

            if (_cache.TryGetValue(cacheEntryName, out CachedIndicatorsEntryDto? cachedIndicatorsFileContent))
            {
                _logger.LogDebug("found cached entry, if it meets the conditions, then we return it.");

                // Same reuse test as the datasets list: the entry must be created after the newest
                // indicator update and hold as many enabled indicators as the current query
                // returned.
                if (cachedIndicatorsFileContent.CreatedAt > lastUpdatedIndicator?.UpdatedAt)
                {
                    _logger.LogDebug("cached entry have been created after last indicator were updated, cache entry created at {CreatedAt} and last indicator was updated at {UpdatedAt}", cachedIndicatorsFileContent.CreatedAt, lastUpdatedIndicator.UpdatedAt);
                    if (cachedIndicatorsFileContent.NumEnabledIndicators == indicators.Count)
                    {
                        _logger.LogDebug("number of enabled indicators ({Count}) is equal to number of cached indicators ({NumEnabledIndicators})", indicators.Count, cachedIndicatorsFileContent.NumEnabledIndicators);
                        _logger.LogDebug("returning cached entry since it passed all checks.");

                        hostSuricataInstanceServiceResponse.Data.LastIndicatorsUpdate = _dateTimeProvider.UtcNow;
                        _dbcontext.Entry(hostSuricataInstanceServiceResponse.Data).Property(x => x.LastIndicatorsUpdate).IsModified = true;
                        await _dbcontext.SaveChangesAsync();

                        _logger.LogDebug("Exiting GetHostSuricataIPrepIndicatorsFileAsync successfully");
                        return new ServiceResponse<string>(
                            success: true,
                            statusCode: ResponseStatus.Ok,
                            data: cachedIndicatorsFileContent.FinalIndicatorsString);
                    }
                    else
                    {
                        _logger.LogDebug("cached entry number of enabled indicators ({Count}) is NOT equal to number of cached indicators ({NumEnabledIndicators}), ignoring it...", indicators.Count, cachedIndicatorsFileContent.NumEnabledIndicators);
                    }
                }
                else
                {
                    _logger.LogDebug("cached entry is created ({CreatedAt}) before last indicator were updated ({UpdatedAt}), ignoring it...", cachedIndicatorsFileContent.CreatedAt, lastUpdatedIndicator?.UpdatedAt);
                }
            }
            else
            {
                _logger.LogDebug("no cached entry found.");
            }

            _logger.LogDebug("creating new cached entry for indicators.");
            // Each indicator is turned into one line. A failure inside this lambda leaves the loop
            // and reaches the outer catch, so the whole call fails rather than one line being
            // skipped.
            indicators.ForEach(i =>
            {
                string ipAddrssToAppend = "";
                if (i.Type == IndicatorType.IP)
                {
                    ipAddrssToAppend = i.Value;
                }
                else if (i.Type == IndicatorType.IP_PORT)
                {
                    // IP_PORT values keep only the text before the first colon. Example:
                    // 'a.b.c.d:443' gives 'a.b.c.d'.
                    ipAddrssToAppend = i.Value.Split(":").First();
                }
                else
                {
                    _logger.LogWarning("Unknown type of IP indicator with id: {Id}, and value: {Value}", i.Id, i.Value);
                }

                // An indicator with no sources gets count+2 and one with several sources gets
                // count+1, the fixed final ids. A single source gets the 1-based position of its
                // name in the sorted list. Example: names Alpha and Beta; source Beta gives 2, two
                // sources give 3, none gives 4. An unfound name keeps the count+2 default and logs
                // a warning.
                long iprepReputationScore = categoriesList.Count() + 2;
                if (i.Sources == null || i.Sources.Count == 0)
                {
                    // BrameRix Indicator
                    iprepReputationScore = categoriesList.Count() + 2;
                }
                else if (i.Sources.Count > 1)
                {
                    // multiple sources Indicator
                    iprepReputationScore = categoriesList.Count() + 1;
                }
                else
                {
                    var categoryFoundIndex = categoriesList.ToList().FindIndex(c => c == i.Sources.First().Name);
                    if (categoryFoundIndex >= 0)
                    {
                        iprepReputationScore = categoryFoundIndex + 1;
                    }
                    else
                    {
                        _logger.LogWarning("IPRep category for indicator with id: {Id} and value: {Value} not found.", i.Id, i.Value);
                    }
                }

                // An address that is still blank, from an unknown type or an empty value, produces
                // no line. Example of a written line: 'a.b.c.d,2,7' for category 2 and score 7.
                if (!string.IsNullOrWhiteSpace(ipAddrssToAppend))
                {
                    IpRepIndicatorListFileContent +=
                        $"{ipAddrssToAppend}," +
                        $"{iprepReputationScore}," +
                        $"{i.Score}" +
                        Environment.NewLine;
                }
            });

            _logger.LogDebug("creating the cached entry.");
            var cacheEntry = new CachedIndicatorsEntryDto
            {
                CreatedAt = _dateTimeProvider.UtcNow,
                NumEnabledIndicators = indicators.Count,
                FinalIndicatorsString = IpRepIndicatorListFileContent
            };

            _logger.LogDebug("creating the cached entry with {Count} enabled indicators", indicators.Count);
            _logger.LogDebug("cached entry will expire in 60 minutes from now");

            var cacheEntryOptions = new MemoryCacheEntryOptions()
                .SetAbsoluteExpiration(TimeSpan.FromMinutes(60));

            _logger.LogDebug("saving cache entry with name: {Name}.", cacheEntryName);
            _cache.Set(cacheEntryName, cacheEntry, cacheEntryOptions);

            // The instance is stamped only after the text is built and cached. An earlier
            // exception leaves the stamp unchanged and returns BackendError.
            hostSuricataInstanceServiceResponse.Data.LastIndicatorsUpdate = _dateTimeProvider.UtcNow;
            _dbcontext.Entry(hostSuricataInstanceServiceResponse.Data).Property(x => x.LastIndicatorsUpdate).IsModified = true;
            await _dbcontext.SaveChangesAsync();

            _logger.LogDebug("Exiting GetHostSuricataIPrepIndicatorsFileAsync successfully");
            return new ServiceResponse<string>(
                success: true,
                statusCode: ResponseStatus.Ok,
                data: IpRepIndicatorListFileContent);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in GetHostSuricataIPrepIndicatorsFileAsync: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString());
            return new ServiceResponse<string>(
                false,
                ResponseStatus.BackendError,
                "Unexpected error encountered while trying to generate suricata ip reputation list file.");
        }
    }

    /// <summary>
    /// Generates iprep rules. For every category, in categories-file order, and every score from 1
    /// to 10, it emits an outbound rule checking destination reputation and an inbound rule
    /// checking source reputation, each switched by its own setting. iprep tests whether the
    /// category's reputation equals the score, so each combination needs its own rule. Nothing is
    /// cached or written to the database.
    /// </summary>
    public async Task<ServiceResponse<string>> GetHostSuricataIPrepRulesFileAsync(HostRulesInputDto input)
    {
        try
        {
            _logger.LogDebug("Running GetHostSuricataIPrepRulesFileAsync");

            var host = await _dbcontext.Hosts
                .AsNoTracking()
                .Where(h => h.ApiKey == input.APIKEY)
                .Include(h => h.ConfGroup)
                .Include(h => h.ServicesInstances)
                .FirstOrDefaultAsync();

            var hostSuricataInstanceServiceResponse = ValidateHostAndSuricataInstanceAsync(host, input.InstanceName);
            if (!hostSuricataInstanceServiceResponse.Success)
            {
                return new ServiceResponse<string>(false, hostSuricataInstanceServiceResponse.StatusCode, hostSuricataInstanceServiceResponse.Description);
            }

            var appSettingsServiceResponse = await _settingsService.GetAppSettingsAsync();
            if (!appSettingsServiceResponse.Success)
            {
                _logger.LogError("Could not get BrameRix settings.");
                return new ServiceResponse<string>(false, ResponseStatus.NotFound, "Could not get BrameRix settings.");
            }
            if (!appSettingsServiceResponse.Data.IndicatorsAlertingIsEnabled.Value)
            {
                _logger.LogDebug("Indicators Alerting is not Enabled.");
                return new ServiceResponse<string>(
                    success: true,
                    statusCode: ResponseStatus.Ok,
                    data: "#Disabled: Indicators Alerting is not Enabled");
            }

            var query = _dbcontext.Indicators
                .AsNoTracking()
                .Where(i => i.Status == IndicatorStatus.Enabled)
                .Where(i => i.Type == IndicatorType.IP || i.Type == IndicatorType.IP_PORT);

            // Repeats the category derivation of the categories file, so category positions and
            // short names match those of the other two IP reputation methods.
            var indicators = await query.Select(i => i.Sources).ToListAsync();
            var categoriesList = indicators.SelectMany(s => s.Select(x => x.Name)).Distinct().OrderBy((c) => c);

            /* 
             * flow:to_server; bramerix specific, this means outbound connections.
             */
            var suricataOutboundIOCRulesList = new StringBuilder(
                "#BrameRix Auto-generated IP Reputation Rules");
            suricataOutboundIOCRulesList.AppendLine();

            string matchIPDatarepMsg = "alert ip $HOME_NET any -> $EXTERNAL_NET any (msg:\"ThreatIntel: Outbound Connection to Malicious IP\"; flow:to_server, established; iprep:dst,{{IP_REP_CATEGORY}},=,{{INDICATOR_SCORE}}; priority:{{INDICATOR_SCORE}}; classtype: trojan-activity; target: src_ip; sid:{{GENERATED_SID}}; rev:1;)";

            string ipSrcAnyToDstAnyMsg = "alert ip $EXTERNAL_NET any -> $HOME_NET any (msg:\"ThreatIntel: Inbound Connection from Malicious IP\"; flow:to_server, established; iprep:src,{{IP_REP_CATEGORY}},=,{{INDICATOR_SCORE}}; priority:{{INDICATOR_SCORE}}; classtype: trojan-activity; target: dest_ip; sid:{{GENERATED_SID}}; rev:1;)";

            // Example: two source names plus the two fixed categories give 4 categories. With both
            // directions on, that is 4 × 10 × 2 = 80 rules with SIDs 1900000 to 1900079, and the
            // outbound rule precedes the inbound rule within each score.
            long generatedIPRepSidIndex = 1_900_000;

            List<string> sourcesList = [.. categoriesList, "BrameRix Indicator observed in multiple sources", "BrameRix Indicator"];
            // sourceIndex is the 1-based category id. The category placeholder therefore becomes
            // the same short name that the categories file gives to this position.
            long sourceIndex = 1;
            foreach (var source in sourcesList)
            {
                for (long score = 1; score <= 10; ++score)
                {
                    if (appSettingsServiceResponse.Data.AlertOnOutboundConnectionsToMaliciousIPs.Value)
                    {
                        var suricataIOCLine = matchIPDatarepMsg
                            .Replace("{{Msg}}", source)
                            .Replace("{{IP_REP_CATEGORY}}", $"bramerix_ioc_category_{sourceIndex}")
                            .Replace("{{INDICATOR_SCORE}}", score.ToString())
                            .Replace("{{GENERATED_SID}}", (generatedIPRepSidIndex).ToString());

                        generatedIPRepSidIndex++;
                        suricataOutboundIOCRulesList.AppendLine(
                            $"# Auto-generated by BrameRix: Alert on Outbound connections from $HOME_NET to $EXTERNAL_NET matching IOC from Source: {source} with Score = {score}");
                        suricataOutboundIOCRulesList.AppendLine(
                            suricataIOCLine);
                        _logger.LogDebug("Added IDS Rule to alert on Outbound Connections to Malicious IP Addresses since AlertOnOutboundConnectionsToMaliciousIPs is set to true");
                    }

                    if (appSettingsServiceResponse.Data.AlertOnInboundConnectionsFromMaliciousIPs.Value)
                    {
                        var suricataIOCLine = ipSrcAnyToDstAnyMsg
                            .Replace("{{Msg}}", source)
                            .Replace("{{IP_REP_CATEGORY}}", $"bramerix_ioc_category_{sourceIndex}")
                            .Replace("{{INDICATOR_SCORE}}", score.ToString())
                            .Replace("{{GENERATED_SID}}", (generatedIPRepSidIndex).ToString());

                        // The SID advances after each emitted rule, so a direction that is
                        // switched off takes no SID and later rules shift down.
                        generatedIPRepSidIndex++;
                        suricataOutboundIOCRulesList.AppendLine(
                            $"# Auto-generated by BrameRix: Alert on Inbound connections from $EXTERNAL_NET to $HOME_NET matching IOC from Source: {source} with Score = {score}");
                        suricataOutboundIOCRulesList.AppendLine(
                            suricataIOCLine);
                        _logger.LogDebug("Added IDS Rule to alert on Inbound Connections from Malicious IP Addresses since AlertOnInboundConnectionsFromMaliciousIPs is set to true");
                    }
                }
                sourceIndex++;
            }

            _logger.LogDebug("Exiting GetHostSuricataIPrepRulesFileAsync successfully");
            return new ServiceResponse<string>(
                success: true,
                statusCode: ResponseStatus.Ok,
                data: suricataOutboundIOCRulesList.ToString());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in GetHostSuricataIPrepRulesFileAsync: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString());
            return new ServiceResponse<string>(
                false,
                ResponseStatus.BackendError,
                "Unexpected error encountered while trying to generate IP Reputation Rules file.");
        }
    }

    /// <summary>
    /// Returns the instance's complete IDS rule text from the IDS rule service, then stamps
    /// LastRulesUpdate. Unlike the indicator methods, it does not check the indicator alerting
    /// setting, and a settings failure maps to BackendError rather than NotFound.
    /// </summary>
    public async Task<ServiceResponse<string>> GetInstanceIDSRulesAsync(HostRulesInputDto input)
    {
        try
        {
            _logger.LogDebug("Running GetInstanceIDSRulesAsync");

            // Tracked so the resolved instance's LastRulesUpdate can be saved. The configuration
            // group and its cluster are loaded together with the instances.
            var host = await _dbcontext.Hosts
                .Where(h => h.ApiKey == input.APIKEY)
                .Include(h => h.ConfGroup)
                    .ThenInclude(cg => cg.Cluster)
                .Include(h => h.ServicesInstances)
                .FirstOrDefaultAsync();

            var hostSuricataInstanceServiceResponse = ValidateHostAndSuricataInstanceAsync(host, input.InstanceName);
            if (!hostSuricataInstanceServiceResponse.Success)
            {
                return new ServiceResponse<string>(false, hostSuricataInstanceServiceResponse.StatusCode, hostSuricataInstanceServiceResponse.Description);
            }

            var appSettingsServiceResponse = await _settingsService.GetAppSettingsAsync();
            if (!appSettingsServiceResponse.Success)
            {
                _logger.LogError("Could not get app settings.");
                return new ServiceResponse<string>(false, ResponseStatus.BackendError, "Could not get app settings.");
            }
            // Passes the settings, a label built from the instance id (id 12 gives 'inatance_12'),
            // false, an empty list and the resolved instance itself.
            var finalRulesString = await _idsRuleService.GetEnabledAndTransformedIDSRulesAsync(
                appSettingsServiceResponse.Data,
                $"inatance_{hostSuricataInstanceServiceResponse.Data.Id}",
                false,
                new List<string>(),
                hostSuricataInstanceServiceResponse.Data);
            if (!finalRulesString.Success)
            {
                _logger.LogError("Could not get final rules string.");
                return new ServiceResponse<string>(false, ResponseStatus.BackendError, "Could not get final rules string.");
            }

            // The stamp is written only after rules were produced. A failure from the rule service
            // returns early and leaves LastRulesUpdate unchanged.
            hostSuricataInstanceServiceResponse.Data.LastRulesUpdate = _dateTimeProvider.UtcNow;
            _dbcontext.Entry(hostSuricataInstanceServiceResponse.Data).Property(x => x.LastRulesUpdate).IsModified = true;
            await _dbcontext.SaveChangesAsync();

            _logger.LogDebug("Exiting GetInstanceIDSRulesAsync successfully");
            return new ServiceResponse<string>(
                success: true,
                statusCode: ResponseStatus.Ok,
                data: finalRulesString.Data);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in GetInstanceIDSRulesAsync: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString());
            return new ServiceResponse<string>(
                false,
                ResponseStatus.BackendError,
                "Unexpected error encountered while trying to retrieve IDS Rules.");
        }
    }
    // --
    // End of API Methods 
    // --
    public ServiceResponse<HostServiceInstance> ValidateHostAndSuricataInstanceAsync(Host? host, string instanceName)
    {
        // Runs synchronously on the already-loaded host, so the caller must have included
        // ServicesInstances. A null host, a host with no Suricata IDS instance, or no instance
        // matching the name each yields NotFound with a message. Otherwise the matched instance is
        // returned as Data.
        if (host == null)
        {
            _logger.LogError("Host not found, received a request to get the IDS rules from an unknown host.");
            return new ServiceResponse<HostServiceInstance>(
                false,
                ResponseStatus.NotFound,
                "Host not found, received a request to get the IDS rules from an unknown host.");
        }
        _logger.LogDebug("Host is {FQDN}", host.FQDN);
        // Keeps IDS-type instances whose software name is Suricata, ignoring case. Positions used
        // for unnamed instances below count only these, in ServicesInstances order.
        var suricataInstances = host.ServicesInstances.Where(i => i.TargetSoftwareType == SoftwareType.IDS).Where(i => i.TargetSoftwareName.ToLower() == "Suricata".ToLower()).ToList();
        if (suricataInstances == null || suricataInstances.Count == 0)
        {
            _logger.LogError("Host {FQDN} does not have a valid Suricata instance.", host.FQDN);
            return new ServiceResponse<HostServiceInstance>(
                false,
                ResponseStatus.NotFound,
                "Host " + host.FQDN + " does not have a valid Suricata instance.");
        }
        // A named instance matches on its name, ignoring case. An unnamed one matches its 1-based
        // position written as text. Example: [named 'edge', unnamed]. The request 'EDGE' finds the
        // first, '2' finds the second, and '1' finds nothing because the first instance has a
        // name.
        var hostSuricataInstance = suricataInstances.FirstOrDefault(i =>
            (i.Name != null && i.Name.ToLower() == instanceName.ToLower()) ||
            (i.Name == null && (suricataInstances.IndexOf(i) + 1).ToString() == instanceName)
        );
        if (hostSuricataInstance == null)
        {
            _logger.LogError("Host {FQDN} does not have a valid Suricata instance with name: {Name}", host.FQDN, instanceName);
            return new ServiceResponse<HostServiceInstance>(
                false,
                ResponseStatus.NotFound,
                "Host " + host.FQDN + " does not have a valid Suricata instance with name: " + instanceName);
        }

        return new ServiceResponse<HostServiceInstance>(
            true,
            ResponseStatus.Ok,
            hostSuricataInstance);
    }
}
