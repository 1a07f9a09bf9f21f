/*
 * Reads the Telemetry settings group, lets environment overrides switch the opt-ins off, and,
 * while statistics are on, builds a snapshot of deployment details and usage counts and posts it
 * upstream; failure reports use the same transport. SendSnapshotAsync drives the flow:
 * GetStateAsync yields the switches and instance identity, BuildSnapshot fills the fixed fields,
 * CollectCountersAsync fills the counters through a SnapshotCounters holder, and PostPayloadAsync
 * serialises and posts the payload with its report type in the query string. Every database read
 * is no-tracking. Delivery problems come back as a false result, unexpected errors as a failed
 * ServiceResponse, and a cancellation from the caller is rethrown rather than turned into a
 * result.
 */
using BrameRix.Data;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Dtos.TelemetryDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace BrameRix.Services.TelemetryService;


/// <summary>
/// Aggregates the instance's counters and deployment characteristics into a snapshot and sends it upstream, and forwards
/// single failure reports.
///
/// There are two independent switches: the update check and statistics + error reporting. The snapshot is only sent while
/// statistics and error reporting are switched on.
/// </summary>
public class TelemetryService : ITelemetryService
{
    /// <summary>
    /// Only read from here; every query adds AsNoTracking, so no entity ends up in this context's
    /// change tracker.
    /// </summary>
    private readonly BrameRixContext _dbcontext;
    private readonly ILicenseState _licenseState;
    /// <summary>
    /// Supplies the single reference time that both snapshot day counts are measured against.
    /// </summary>
    private readonly IDateTimeProvider _dateTimeProvider;
    /// <summary>
    /// A client is created per post under the name StandardClient; the per-request timeout below is
    /// applied with a token.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<TelemetryService> _logger;
    /// <summary>
    /// AdvancedSettings.TelemetryServerUrl, when set, replaces the vendor address below.
    /// </summary>
    private readonly AppConfig _appConfig;

    //  The snapshot endpoint this instance reports to, unless AdvancedSettings.TelemetryServerUrl names another.
    internal const string SnapshotEndpointUrl = "https://update.vendor.example/check.php";

    //  How long a single snapshot request may take before it is given up on.
    internal const int RequestTimeoutSeconds = 15;

    private const string JsonContentType = "application/json";
    /// <summary>
    /// Carries the report type, giving type=snapshot for snapshots and type=error for failure
    /// reports.
    /// </summary>
    private const string ReportTypeQueryParameter = "type";

    //  The version of the layout of the snapshot.
    private const int SnapshotSchemaVersion = 1;


    public TelemetryService(BrameRixContext dbcontext, ILicenseState licenseState, IDateTimeProvider dateTimeProvider,
        IHttpClientFactory httpClientFactory, ILogger<TelemetryService> logger, IOptions<AppConfig> appConfig)
    {
        _dbcontext = dbcontext;
        _licenseState = licenseState;
        _dateTimeProvider = dateTimeProvider;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
        _appConfig = appConfig.Value;
    }


    /// <summary>
    /// Reads every row of the Telemetry group in one query and picks the three names from the
    /// in-memory list, so an absent switch row simply reads as off rather than as an error.
    /// </summary>
    public async Task<ServiceResponse<TelemetryState>> GetStateAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("Running GetStateAsync");

            var settingRows = await _dbcontext.Settings
                .AsNoTracking()
                .Where(s => s.Group == "Telemetry")
                .Select(s => new { s.Name, s.Value, s.UpdatedAt })
                .ToListAsync(cancellationToken);

            // InstanceId is the one required row; its UpdatedAt also serves as the install date
            // behind InstallAgeDays.
            var instanceIdSetting = settingRows.FirstOrDefault(s => s.Name == "InstanceId");

            // A whitespace-only value is treated the same as an absent row.
            if (instanceIdSetting == null || string.IsNullOrWhiteSpace(instanceIdSetting.Value))
            {
                //  The value is seeded at application startup, before the first HTTP request is served, so a missing row means
                //  the database was never initialised. Nothing here creates one.
                _logger.LogWarning("The {SettingName} setting is missing from the database, so no telemetry can be sent. It is seeded at startup — an installation reaching this point has a database that was not initialised.",
                    "InstanceId");

                return ServiceResponse<TelemetryState>.Fail(ResponseStatus.BackendError, "The InstanceId setting is missing from the database.");
            }

            // Only the text "true" in any casing switches a setting on; null, empty, "1" or "yes"
            // all leave it off.
            var updateCheckEnabled = SettingIsOn(settingRows.FirstOrDefault(s => s.Name == "CheckForUpdatesEnabled")?.Value);
            var telemetryEnabled = SettingIsOn(settingRows.FirstOrDefault(s => s.Name == "TelemetryEnabled")?.Value);

            //  The process environment takes precedence over both settings, so a deployment can keep the instance dark without
            //  anyone being able to switch it back on from the UI.
            if (TelemetryOverrides.UpdateCheckOptedOut())
            {
                _logger.LogDebug("The update check is disabled by the {Variable} environment variable.", "BRAMERIX_UPDATE_CHECK_OPTOUT");
                updateCheckEnabled = false;
            }

            if (TelemetryOverrides.TelemetryOptedOut())
            {
                _logger.LogDebug("Statistics and error reporting are disabled by the {Variable} environment variable.", "BRAMERIX_TELEMETRY_OPTOUT");
                telemetryEnabled = false;
            }

            // InstanceCreatedAt is the InstanceId row's UpdatedAt, so rewriting that row changes
            // the reported install age.
            var state = new TelemetryState
            {
                InstanceId = instanceIdSetting.Value,
                InstanceCreatedAt = instanceIdSetting.UpdatedAt,
                UpdateCheckEnabled = updateCheckEnabled,
                TelemetryEnabled = telemetryEnabled,
            };

            _logger.LogDebug("Telemetry state resolved: UpdateCheckEnabled={UpdateCheckEnabled}, TelemetryEnabled={TelemetryEnabled}",
                state.UpdateCheckEnabled, state.TelemetryEnabled);

            return ServiceResponse<TelemetryState>.Succeed(state);
        }
        catch (OperationCanceledException)
        {
            // Passed through instead of becoming a BackendError, so callers can tell a
            // cancellation from a failure.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error while resolving the telemetry state: {Msg}", ex.Message);
            // The full exception text goes to debug only; the returned message stays generic.
            _logger.LogDebug(ex.ToString());
            return ServiceResponse<TelemetryState>.Fail(ResponseStatus.BackendError, "Could not resolve the telemetry state.");
        }
    }


    /// <summary>
    /// Ordinal, case-insensitive comparison: "TRUE" and "True" are on, while " true" with a leading
    /// space is off.
    /// </summary>
    private static bool SettingIsOn(string? settingValue) =>
        string.Equals(settingValue, "true", StringComparison.OrdinalIgnoreCase);


    /// <summary>
    /// The shared transport for both reports: serialises a payload and posts it, reporting whether the upstream accepted it.
    /// </summary>
    /// <remarks>
    /// Timeouts and transport failures are reported as <c>false</c>; a cancellation by the caller is passed on.
    /// </remarks>
    internal async Task<bool> PostPayloadAsync<TPayload>(TPayload payload, string reportType, CancellationToken cancellationToken)
    {
        // Serialised once up front, so the same string is both sent and measured for the debug
        // log; a serialisation exception is thrown here, outside the try below, and reaches the
        // caller's catch.
        var serializedPayload = System.Text.Json.JsonSerializer.Serialize(payload);
        var endpointUrl = BuildEndpointUrl(reportType);

        var httpClient = _httpClientFactory.CreateClient("StandardClient");
        // Linked to the caller's token, so either a caller cancellation or the 15-second timer
        // cancels the request; the catch filters below tell the two apart by checking only the
        // caller's token.
        using var timeoutTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutTokenSource.CancelAfter(TimeSpan.FromSeconds(RequestTimeoutSeconds));

        try
        {
            using var content = new StringContent(serializedPayload, System.Text.Encoding.UTF8, JsonContentType);
            using var response = await httpClient.PostAsync(endpointUrl, content, timeoutTokenSource.Token);

            // Any non-success status, such as 404 or 500, counts as a rejection: it is logged at
            // debug and returned as false, never thrown.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogDebug("Telemetry payload was not accepted, got HTTP status code: {StatusCode}", response.StatusCode);
                return false;
            }

            // The logged length is UTF-8 bytes, not characters, so a payload with non-ASCII text
            // reports more bytes than its string length.
            _logger.LogDebug("Telemetry payload of type {ReportType} sent, {Length} bytes.", reportType, System.Text.Encoding.UTF8.GetByteCount(serializedPayload));
            return true;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            //  Shutdown, not a timeout: let the caller see the cancellation instead of turning it into a delivery failure.
            throw;
        }
        catch (OperationCanceledException ex)
        {
            // Reached when the linked token fired while the caller's had not, which here means the
            // timeout elapsed.
            _logger.LogDebug(ex, "Telemetry payload timed out after {Seconds} seconds.", RequestTimeoutSeconds);
            return false;
        }
        catch (HttpRequestException ex)
        {
            // Connection-level errors surface as HttpRequestException and become false; any other
            // exception type leaves this method.
            _logger.LogDebug(ex, "Telemetry payload could not be delivered: {Msg}", ex.Message);
            return false;
        }
    }


    /// <summary>
    /// Escaping keeps the report type a single query value; "snapshot" and "error" pass through
    /// unchanged.
    /// </summary>
    private string BuildEndpointUrl(string reportType) =>
        $"{_appConfig.AdvancedSettings.TelemetryServerUrl ?? SnapshotEndpointUrl}?{ReportTypeQueryParameter}={Uri.EscapeDataString(reportType)}";


    /// <summary>
    /// Sends one failure report to the upstream.
    ///
    /// Delivery failures are not reported as failures: the result only tells whether the upstream accepted the payload.
    /// </summary>
    public async Task<ServiceResponse<bool>> SendFailureReportAsync(TelemetryFailureReportDto report, CancellationToken cancellationToken = default)
    {
        try
        {
            // Only the channel and fingerprint are logged, never the report body.
            _logger.LogDebug("Sending a {Channel} failure report, fingerprint {Fingerprint}", report.Channel, report.Fingerprint);

            // This method reads neither switch; it posts whatever report it is given.
            var delivered = await PostPayloadAsync(report, "error", cancellationToken);

            // Succeed(false) means the post was unreachable, timed out or rejected; Fail is kept
            // for unexpected exceptions such as serialisation errors.
            return ServiceResponse<bool>.Succeed(delivered);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Logged at debug level only, unlike the snapshot path, which logs its failures as
            // errors.
            _logger.LogDebug(ex, "Could not send the failure report: {Msg}", ex.Message);
            return ServiceResponse<bool>.Fail(ResponseStatus.BackendError, "Could not send the failure report.");
        }
    }


    /// <summary>
    /// Builds a snapshot and sends it to the endpoint.
    ///
    /// Delivery failures are not reported as failures: the result only tells whether the upstream accepted the snapshot.
    /// </summary>
    public async Task<ServiceResponse<bool>> SendSnapshotAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("Running SendSnapshotAsync");

            // The switches are re-read from the database on every call, so a settings change
            // applies to the next snapshot without a restart.
            var stateResponse = await GetStateAsync(cancellationToken);

            // A missing InstanceId or a failed read hands its error summary on unchanged.
            if (!stateResponse.Success || stateResponse.Data == null)
            {
                return ServiceResponse<bool>.Fail(ResponseStatus.BackendError, stateResponse.ErrorSummary);
            }

            // Switched off is not an error: Succeed(false) says nothing was sent, the same shape a
            // delivery failure takes.
            if (!stateResponse.Data.TelemetryEnabled)
            {
                _logger.LogDebug("Statistics and error reporting are switched off, no snapshot will be sent.");
                return ServiceResponse<bool>.Succeed(false);
            }

            // Fixed fields first, counters second; CollectCountersAsync swallows its own
            // non-cancellation errors, so a counter failure still leads to a post.
            var snapshot = BuildSnapshot(stateResponse.Data);

            await CollectCountersAsync(snapshot, cancellationToken);

            // Posted even when counter collection was abandoned, in which case only the fixed
            // fields carry values.
            var delivered = await PostPayloadAsync(snapshot, "snapshot", cancellationToken);

            return ServiceResponse<bool>.Succeed(delivered);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error while sending the telemetry snapshot: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString());
            return ServiceResponse<bool>.Fail(ResponseStatus.BackendError, "Could not send the telemetry snapshot.");
        }
    }


    /// <summary>
    /// Fills the fields that need no counting queries. Example: with InstanceCreatedAt 10.5 days
    /// before now, InstallAgeDays is 10.
    /// </summary>
    private TelemetrySnapshotDto BuildSnapshot(TelemetryState state)
    {
        // Read once, so uptime and install age share the same reference time.
        var now = _dateTimeProvider.UtcNow;

        return new TelemetrySnapshotDto
        {
            Type = "snapshot",
            SchemaVersion = SnapshotSchemaVersion,
            InstanceId = state.InstanceId,
            LicenseId = _licenseState.GetLicenseId(),
            AppVersion = Helpers.Utils.GetAppVersion(),
            Os = Helpers.Utils.GetOsDescription(),
            Container = Helpers.Utils.IsRunningInContainer(),
            UptimeDays = WholeDaysBetween(GetProcessStartTimeUtc(), now),
            InstallAgeDays = WholeDaysBetween(state.InstanceCreatedAt, now),
        };
    }


    //  Whole days rather than fractional ones: a precise timestamp separates two otherwise identical instances into two buckets,
    //  while a day-level figure is enough to know whether anything is bigger than anything else.
    private static int WholeDaysBetween(DateTime from, DateTime to)
    {
        // A reference at or before the start gives 0, so a clock set back or a future
        // InstanceCreatedAt never yields a negative count.
        if (to <= from) { return 0; }

        // The cast truncates toward zero: 2 days 23 hours gives 2, and 23 hours gives 0.
        return (int)(to - from).TotalDays;
    }


    /// <summary>
    /// Process.StartTime is in local time, so it is converted to UTC before it is compared with the
    /// UTC reference.
    /// </summary>
    private static DateTime GetProcessStartTimeUtc()
    {
        try
        {
            // The Process handle is disposed as soon as StartTime has been read.
            using var process = System.Diagnostics.Process.GetCurrentProcess();
            return process.StartTime.ToUniversalTime();
        }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException or System.ComponentModel.Win32Exception)
        {
            //  Some environments refuse to read the process start time. Uptime is an estimated statistic, so it falls
            //  back to zero rather than failing the whole snapshot.
            return DateTime.UtcNow;
        }
    }


    #region Counters

    //  Filled in by CollectCountersAsync and handed to the snapshot at the end. A plain holder rather than the DTO itself, so
    //  the collection does not have to know it happens to be serialised.
    //
    //  The telemetry switch is deliberately not consulted here: sensitive counters are simply never gathered while it is off.
    private sealed class SnapshotCounters
    {
        public int Clusters { get; set; }
        /// <summary>
        /// Keyed by each DeploymentType's enum name, such as "Fresh"; a type with no clusters has
        /// no entry.
        /// </summary>
        public Dictionary<string, int> ClustersByDeploymentType { get; } = [];
        /// <summary>
        /// A key appears for each capability once any non-Fresh cluster with capabilities is seen;
        /// its value counts the clusters with that flag on, so it may be 0.
        /// </summary>
        public Dictionary<string, int> OnboardedClusterCapabilities { get; } = [];
        public int ManagedHosts { get; set; }
        public int LogShipperHosts { get; set; }
        /// <summary>
        /// Software label to version to host count, e.g. one label mapping to {"1.2.0": 4, "1.3.1":
        /// 1}.
        /// </summary>
        public Dictionary<string, Dictionary<string, int>> DeployedSoftwareVersions { get; } = [];
        public Dictionary<string, int> HostOsMix { get; } = [];
        public Dictionary<string, int> HostPlatformMix { get; } = [];
        /// <summary>
        /// Code names of enabled built-in feeds, sorted ordinally once collection ends; duplicates
        /// are kept.
        /// </summary>
        public List<string> BuiltInFeedsEnabled { get; } = [];
        public Dictionary<string, int> CustomFeedsByType { get; } = [];
        /// <summary>
        /// Indicators and rules are counted as long, through LongCountAsync.
        /// </summary>
        public long Indicators { get; set; }
        public long Rules { get; set; }
        public int RuleSources { get; set; }
        public int Exports { get; set; }
        public int Users { get; set; }
        public int ApiKeys { get; set; }
        public bool AwsConnectorConfigured { get; set; }


        /// <summary>
        /// Assigns every counter to the snapshot in one pass, so the snapshot never holds a mix of
        /// collected and default counters.
        /// </summary>
        public void CopyTo(TelemetrySnapshotDto snapshot)
        {
            snapshot.Clusters = Clusters;
            snapshot.ClustersByDeploymentType = ClustersByDeploymentType;
            snapshot.OnboardedClusterCapabilities = OnboardedClusterCapabilities;
            snapshot.ManagedHosts = ManagedHosts;
            snapshot.LogShipperHosts = LogShipperHosts;
            snapshot.DeployedSoftwareVersions = DeployedSoftwareVersions;
            snapshot.HostOsMix = HostOsMix;
            snapshot.HostPlatformMix = HostPlatformMix;
            snapshot.BuiltInFeedsEnabled = BuiltInFeedsEnabled;
            snapshot.CustomFeedsByType = CustomFeedsByType;
            snapshot.Indicators = Indicators;
            snapshot.Rules = Rules;
            snapshot.RuleSources = RuleSources;
            snapshot.Exports = Exports;
            snapshot.Users = Users;
            snapshot.ApiKeys = ApiKeys;
            snapshot.AwsConnectorConfigured = AwsConnectorConfigured;
        }
    }


    /// <summary>
    /// Fills the snapshot's counters. A failure anywhere abandons the whole set, so every counter simply stays unset.
    /// </summary>
    private async Task CollectCountersAsync(TelemetrySnapshotDto snapshot, CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogDebug("Collecting telemetry counters");

            //  Built in locals rather than into the snapshot directly, so a half-collected set can be abandoned wholesale
            //  instead of leaving a snapshot with some counters filled in and the rest quietly dropped.
            var counters = new SnapshotCounters();

            // Counts clusters of every deployment type, Fresh included, unlike the capability
            // tally.
            counters.Clusters = await _dbcontext.Clusters.AsNoTracking().CountAsync(cancellationToken);

            // Grouped in the database, so only one row per deployment type comes back.
            var kvp = await _dbcontext.Clusters
                .AsNoTracking()
                .GroupBy(c => c.DeploymentType)
                .Select(g => new { g.Key, Count = g.Count() })
                .ToListAsync(cancellationToken);

            foreach (var pair in kvp)
            {
                // Each key comes once from the GroupBy, so the indexer assignment never overwrites
                // an earlier count.
                counters.ClustersByDeploymentType[pair.Key.ToString()] = pair.Count;
            }

            await CollectOnboardedCapabilityCountersAsync(counters, cancellationToken);

            await CollectHostCountersAsync(counters, cancellationToken);

            await CollectFeedCountersAsync(counters, cancellationToken);

            // Indicators, rules, exports, users and API keys count only enabled rows; clusters and
            // hosts count every row.
            counters.Indicators = await _dbcontext.Indicators.AsNoTracking().LongCountAsync(i => i.Status == IndicatorStatus.Enabled, cancellationToken);
            counters.Rules = await _dbcontext.IDSRules.AsNoTracking().LongCountAsync(r => r.Status == SignatureStatus.Enabled, cancellationToken);
            // Counts distinct names, so two sources sharing a name count once.
            counters.RuleSources = await _dbcontext.RuleSources.AsNoTracking().Select(rs => rs.Name).Distinct().CountAsync(cancellationToken);
            counters.Exports = await _dbcontext.Exports.AsNoTracking().CountAsync(e => e.IsEnabled, cancellationToken);
            counters.Users = await _dbcontext.Users.AsNoTracking().CountAsync(u => u.Status == UserStatus.Enabled, cancellationToken);
            counters.ApiKeys = await _dbcontext.ApiKeys.AsNoTracking().CountAsync(k => k.IsEnabled, cancellationToken);
            // A yes/no flag: AnyAsync stops at the first connector whose type is AWS.
            counters.AwsConnectorConfigured = await _dbcontext.Connectors.AsNoTracking().AnyAsync(c => c.Type == ConnectorType.AWS, cancellationToken);
            // Reached only after every query has succeeded; any earlier exception skips it and
            // leaves the snapshot's counters at their defaults.
            counters.CopyTo(snapshot);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // The method returns normally after the warning, so SendSnapshotAsync still posts the
            // snapshot without counters.
            _logger.LogWarning(ex, "Could not collect the telemetry counters, the snapshot will be sent with every counter marked as not collected: {Msg}", ex.Message);
        }
    }


    /// <summary>
    /// Counts, per capability flag, how many non-Fresh clusters have it enabled. Example: two such
    /// clusters, one with HealthMonitoring on, give HealthMonitoring 1 and every other flag 0.
    /// </summary>
    private async Task CollectOnboardedCapabilityCountersAsync(SnapshotCounters counters, CancellationToken cancellationToken)
    {
        // Fresh clusters are excluded, and only the capability objects are loaded.
        var capabilities = await _dbcontext.Clusters
            .AsNoTracking()
            .Where(c => c.DeploymentType != DeploymentType.Fresh)
            .Select(c => c.Capabilities)
            .ToListAsync(cancellationToken);

        //  Capabilities is optional on a Cluster, so it is resolved with a single read and not once per flag.
        foreach (var currentCapabilities in capabilities)
        {
            // A cluster without capabilities adds neither keys nor counts.
            if (currentCapabilities == null)
            {
                continue;
            }

            CountCapability(counters, nameof(ClusterCapabilities.HealthMonitoring), currentCapabilities.HealthMonitoring);
            CountCapability(counters, nameof(ClusterCapabilities.RulesManagement), currentCapabilities.RulesManagement);
            CountCapability(counters, nameof(ClusterCapabilities.LogManagement), currentCapabilities.LogManagement);
            CountCapability(counters, nameof(ClusterCapabilities.ServiceControl), currentCapabilities.ServiceControl);
            CountCapability(counters, nameof(ClusterCapabilities.PackageManagement), currentCapabilities.PackageManagement);
            CountCapability(counters, nameof(ClusterCapabilities.ConfigurationManagement), currentCapabilities.ConfigurationManagement);
        }
    }


    /// <summary>
    /// Records the key even when the flag is off, so a disabled capability reports 0 instead of
    /// being absent.
    /// </summary>
    private static void CountCapability(SnapshotCounters counters, string capabilityName, bool isEnabled)
    {
        // For a new key TryGetValue leaves count at 0, so the first cluster stores 0 or 1.
        counters.OnboardedClusterCapabilities.TryGetValue(capabilityName, out var count);
        counters.OnboardedClusterCapabilities[capabilityName] = count + (isEnabled ? 1 : 0);
    }


    private async Task CollectHostCountersAsync(SnapshotCounters counters, CancellationToken cancellationToken)
    {
        // Counted in the database: a host with several log shipper service instances still counts
        // once.
        counters.LogShipperHosts = await _dbcontext.Hosts
            .AsNoTracking()
            .CountAsync(h => h.ServicesInstances.Any(si => si.TargetSoftwareType == SoftwareType.LogShipper), cancellationToken);

        //  Read as a small projection rather than whole entities, so the host list and its associations stay untouched.
        var hosts = await _dbcontext.Hosts
            .AsNoTracking()
            .Select(h => new { h.Distribution, h.DistributionVersion, h.DetectedPlatformType, h.ServicesVersion })
            .ToListAsync(cancellationToken);

        // Every host counts as managed; the list is not filtered.
        counters.ManagedHosts = hosts.Count;

        foreach (var host in hosts)
        {
            Increment(counters.HostOsMix, BuildOsLabel(host.Distribution, host.DistributionVersion));

            // Hosts with no detected platform (None) stay out of the platform mix, while every host lands
            // in the OS mix, "unknown" label included.
            if (host.DetectedPlatformType != HostPlatformType.None)
            {
                Increment(counters.HostPlatformMix, host.DetectedPlatformType.ToString());
            }

            // Hosts without recorded service versions still count toward the OS and platform
            // mixes.
            if (host.ServicesVersion == null)
            {
                continue;
            }

            foreach (var service in host.ServicesVersion)
            {
                CountDeployedSoftwareVersion(counters, service);
            }
        }
    }


    // The operating system label: distribution and version together.
    private static string BuildOsLabel(string? distribution, string? distributionVersion)
    {
        // Examples: (null, "12") gives "unknown", (" X ", null) gives "X", and ("X", " 12 ") gives
        // "X 12"; trimming keeps stray spaces from splitting one OS into two keys.
        if (string.IsNullOrWhiteSpace(distribution)) { return "unknown"; }
        if (string.IsNullOrWhiteSpace(distributionVersion)) { return distribution.Trim(); }
        return $"{distribution.Trim()} {distributionVersion.Trim()}";
    }


    private static void CountDeployedSoftwareVersion(SnapshotCounters counters, ServiceVersion service)
    {
        // An entry without a version is dropped before its name is normalised.
        if (string.IsNullOrWhiteSpace(service.Version)) { return; }

        var softwareLabel = SupportedSoftware.Normalize(service.Name);

        // A name that normalises to null is dropped, so only labels SupportedSoftware.Normalize
        // returns appear as keys.
        if (softwareLabel == null) { return; }

        var version = service.Version.Trim();

        //  A version string is expected to be short (e.g. "1.2.0"), but guard against a bogus field filling the bucket key.
        if (version.Length > 64) { version = version[..64]; }

        // The inner dictionary is created on the first version seen for a label and stored before
        // counting.
        if (!counters.DeployedSoftwareVersions.TryGetValue(softwareLabel, out var byVersion))
        {
            byVersion = [];
            counters.DeployedSoftwareVersions[softwareLabel] = byVersion;
        }

        // Example: three hosts reporting " 1.2.0" and "1.2.0" for one label give that label
        // {"1.2.0": 3}, since the version was trimmed.
        Increment(byVersion, version);
    }


    /// <summary>
    /// Splits enabled feeds into custom feeds, counted per type, and built-in feeds, listed by code
    /// name.
    /// </summary>
    private async Task CollectFeedCountersAsync(SnapshotCounters counters, CancellationToken cancellationToken)
    {
        var feeds = await _dbcontext.Feeds
            .AsNoTracking()
            .Where(f => f.Status == FeedStatus.Enabled)
            .Select(f => new { f.CodeName, f.Type })
            .ToListAsync(cancellationToken);

        foreach (var feed in feeds)
        {
            // An ordinal, case-sensitive prefix test against "custome_feed_" exactly; a null code
            // name is never custom.
            var isCustomFeed = feed.CodeName != null && feed.CodeName.StartsWith("custome_feed_", StringComparison.Ordinal);

            if (isCustomFeed)
            {
                Increment(counters.CustomFeedsByType, feed.Type.ToString());
            }
            else if (!string.IsNullOrWhiteSpace(feed.CodeName))
            {
                // A feed whose code name is blank is neither counted nor listed.
                counters.BuiltInFeedsEnabled.Add(feed.CodeName);
            }
        }

        // Sorted ordinally so the list does not follow database row order; uppercase letters sort
        // before lowercase.
        counters.BuiltInFeedsEnabled.Sort(StringComparer.Ordinal);
    }


    /// <summary>
    /// Starts a missing key at 1 and otherwise adds 1; three hosts with the same OS label give that
    /// key 3.
    /// </summary>
    private static void Increment(Dictionary<string, int> counters, string key)
    {
        counters[key] = counters.TryGetValue(key, out var current) ? current + 1 : 1;
    }

    #endregion
}
