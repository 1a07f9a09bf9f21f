/*
 * Processes a heartbeat from a sensor machine identified by its API key. Non-blank system fields
 * and installed-software versions are copied onto the host row, the stored last heartbeat is
 * replaced, and then each reported service instance gets its status, metrics, uptime and
 * interfaces updated. All changes are made on entities tracked by one context and written by a
 * single SaveChangesAsync at the end, so a failure before that point saves nothing. How interfaces
 * are handled is decided once per heartbeat from the host's cluster: either a reconciliation
 * helper runs, or MergeNetworkInterfacesIntoInstance folds the host's interface list into each
 * instance's stored list.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using BrameRix.Data;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Dtos.HostDtos;
using BrameRix.Dtos.SuricataDtos;
using BrameRix.Infrastructure.Extensions.DtoMapping;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.Interfaces;

namespace BrameRix.Services;

public partial class HostService : IHostService
{
    /// <summary>
    /// Returns Ok with true after saving, NotFound when no host has the given API key, and
    /// BackendError for any exception that escapes the body. A metrics parse error for a single
    /// instance is logged and does not fail the heartbeat.
    /// </summary>
    public async Task<ServiceResponse<bool>> HandleHostHeartbeatAsync(HostHeartbeatInputDto input)
        {
            try
            {
                _logger.LogDebug("Running HandleHostHeartbeatAsync");
                // Loads the host together with its service instances and the cluster reached
                // through its configuration group in one query. The instance list is needed for
                // matching below, and the cluster decides how interfaces are handled. Only the
                // first host with a matching key is used.
                var host = await _dbcontext.Hosts
                    .Where(h => h.ApiKey == input.APIKEY)
                    .Include(h => h.ServicesInstances)
                    .Include(h => h.ConfGroup)
                        .ThenInclude(cg => cg.Cluster)
                    .FirstOrDefaultAsync();

                if (host == null)
                {
                    _logger.LogDebug("Received a Heart beat from an unknown Host.");
                    return new ServiceResponse<bool>(false, ResponseStatus.NotFound,
                        "Host not found, Received a Heart beat from an unknown Host.");
                }

                // Update the different hosts technical info data
                if (!string.IsNullOrWhiteSpace(input.Architecture))
                {
                    // Each system field is overwritten only when the report carries a non-blank
                    // value, so an agent that omits a field keeps the previously stored value.
                    host.Architecture = input.Architecture;
                    // Setting IsModified makes EF Core include the column in the UPDATE even if
                    // change tracking did not see a difference.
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

                // A missing or empty interface list counts as no report. The stored list is
                // replaced wholesale only when at least one name arrives, and this stored list is
                // what MergeNetworkInterfacesIntoInstance reads later.
                if (input.NetworkInterfaces != null && input.NetworkInterfaces.Count > 0)
                {
                    host.NetworkInterfaces = input.NetworkInterfaces;
                    _dbcontext.Entry(host).Property(x => x.NetworkInterfaces).IsModified = true;
                }
                
                if (input.ServicesStatus != null)
                {
                    if (host.ServicesVersion == null)
                    {
                        host.ServicesVersion = new List<ServiceVersion>();
                    }
                    // Upserts software versions by name, ignoring case. A match takes the reported
                    // casing, version and available versions; otherwise a new entry is appended.
                    // Entries the agent no longer reports are kept. Example: a stored "abc" and a
                    // reported "ABC" update the same entry, which is renamed "ABC".
                    foreach (var inputService in input.ServicesStatus)
                    {
                        // existing service 
                        var existingService = host.ServicesVersion.FirstOrDefault(s =>
                            s.Name.ToLower() == inputService.Name.ToLower());
                        if (existingService != null)
                        {
                            existingService.Name = inputService.Name;
                            existingService.Version = inputService.Version;
                            existingService.AvailableVersions = inputService.AvailableVersions;
                            existingService.UpdatedAt = _dateTimeProvider.UtcNow;
                        }
                        else
                        {
                            host.ServicesVersion.Add( new ServiceVersion
                                {
                                    Name = inputService.Name,
                                    Version = inputService.Version,
                                    AvailableVersions = inputService.AvailableVersions,
                                    UpdatedAt = _dateTimeProvider.UtcNow
                                }
                            );

                        }
                    }

                    // The list is changed in place, so the property is flagged explicitly to make
                    // sure the new contents are written.
                    _dbcontext.Entry(host).Property(x => x.ServicesVersion).IsModified = true;
                }

                    // The snapshot copies the raw input, including blank fields that were not
                    // applied to the host above. It is stamped with the server's UTC time, not any
                    // time sent by the agent.
                    HostHeartbeat heartbeat = new HostHeartbeat
                {
                    Architecture = input.Architecture,
                    Distribution = input.Distribution,
                    DistributionVersion = input.DistributionVersion,
                    Kernel = input.Kernel,
                    KernelVersion = input.KernelVersion,
                    PythonVersion = input.PythonVersion,
                    ServicesStatus = input.ServicesStatus?.ToEntity(),
                    HostMetrics = input.HostMetrics,
                    Date = _dateTimeProvider.UtcNow
                };
                _logger.LogDebug("updating host {FQND} last heartbeat", host.FQDN);
                host.LastHeartBeat = heartbeat;
                _dbcontext.Entry(host).Property(x => x.LastHeartBeat).IsModified = true;

                // Without service data the heartbeat still saves the host fields and the snapshot,
                // but no instance status, metric, uptime or interface is touched.
                if (input.ServicesStatus == null)
                {
                    _logger.LogWarning(
                        "No services status data were provided in the heartbeat, skipping services update.");
                    await _dbcontext.SaveChangesAsync();
                    _logger.LogDebug("Exiting HandleHostHeartbeatAsync successfully");
                    return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
                }

                // Reconciliation is off when the host has no configuration group or cluster, or
                // when Capabilities is null. The decision is made once and applies to every
                // instance in this heartbeat.
                var cluster = host.ConfGroup?.Cluster;
                // Host heartbeat may participate in monitored-interface reconciliation only when all
                // required conditions, including the configuration-management capability, are met.
                // Otherwise, the heartbeat continues updating other service data without changing
                // monitored interfaces.
                var enableMonitoredInterfaceReconciliation =
                    cluster is not null &&
                    cluster.Capabilities is { ConfigurationManagement: false };
                _logger.LogDebug(
                    "Heartbeat monitored-interface reconciliation for host {FQDN}: enabled={Enabled} (deploymentType={DeploymentType}, configurationManagement={ConfigurationManagement})",
                    host.FQDN,
                    enableMonitoredInterfaceReconciliation,
                    cluster?.DeploymentType,
                    cluster?.Capabilities?.ConfigurationManagement);
                // The null-coalescing fallbacks let an agent send a service without an Instances
                // list without failing the loop.
                foreach (var inputServiceStatus in input.ServicesStatus ?? new List<ServiceStatusInputDto>())
                {
                    // Each reported instance is matched only among the host's instances of the
                    // same software name, ignoring case. A named instance matches by name; an
                    // unnamed one matches by its 1-based position among the host's instances of
                    // that software, as the rules pulls number them. Example: an unnamed Suricata
                    // instance listed after a Filebeat one matches an InstanceName of "1".
                    foreach (var inputInstance in inputServiceStatus.Instances ?? new List<InstanceStatusInputDto>())
                    {
                        // Finding the instance(hostServiceInstance Model) in the Database, by Name or by Order (string representation in the input)
                        var dbInstance = host.ServicesInstances.FirstOrDefault(i =>
                            i.TargetSoftwareName.ToLower() == inputServiceStatus.Name.ToLower() &&
                            (
                                i.Name != null && i.Name.ToLower() == inputInstance.InstanceName.ToLower()
                                ||
                                (i.Name == null &&
                                 (host.ServicesInstances.Where(x => x.TargetSoftwareName.ToLower() == inputServiceStatus.Name.ToLower()).ToList().IndexOf(i) + 1).ToString() ==
                                 inputInstance.InstanceName)
                            )
                        );

                        // Skip instances that we are not aware of, for example filebeat instances that are not created by the API or manually in the DB
                        if (dbInstance == null)
                        {
                            // Unmatched instances of this one software name are expected and
                            // logged at debug level; any other unmatched instance gets a warning.
                            // Either way the instance is skipped and no entity is created for it.
                            if (inputServiceStatus.Name.ToLower() == "Filebeat".ToLower())
                            {
                                _logger.LogDebug(
                                    "{TargetSoftwareName} instance {Name} for Service {ServiceName} in Host {FQDN} not found in the database, this is expected, skipping it.",
                                    "Filebeat", inputInstance.InstanceName, inputServiceStatus.Name, host.FQDN);
                            }
                            else
                            {
                                _logger.LogWarning(
                                    "Instance {Name} for Service {ServiceName} in Host {FQDN} not found in the database, skipping it.",
                                    inputInstance.InstanceName, inputServiceStatus.Name, host.FQDN);
                            }

                            continue;
                        }


                        // Update the service instance status, metrics and other data
                        if (dbInstance.TargetSoftwareType == SoftwareType.IDS &&
                            dbInstance.TargetSoftwareName.ToLower() == "Suricata".ToLower())
                        {
                            // Update the metrics and status of the Suricata service instance based on the input data
                            if (inputInstance.Status.ToLower() != "active")
                            {
                                // Metrics are parsed only for instances reporting "active" in any
                                // casing. Inactive instances keep their previous rule counts and
                                // metrics, but their status, uptime and timestamp are still
                                // updated below.
                                _logger.LogDebug(
                                    "Instance {InstanceName} of {ServiceName} service in Host {FQDN} is not active, skipping metrics parsing...",
                                    inputInstance.InstanceName, inputServiceStatus.Name, host.FQDN);
                            }
                            else
                            {
                                // This inner try keeps a malformed metrics payload from failing
                                // the whole heartbeat; the instance's remaining updates still run
                                // afterwards.
                                try
                                {
                                    _logger.LogDebug(
                                        "Parsing Suricata metrics for instance {InstanceName} of {ServiceName} service in Host {FQDN}...",
                                        inputInstance.InstanceName, inputServiceStatus.Name, host.FQDN);
                                    // The metrics payload is turned back into text and
                                    // deserialized into the metrics DTO. A blank string skips
                                    // parsing entirely.
                                    var metrics = inputInstance.Metrics.ToString();
                                    if (!string.IsNullOrWhiteSpace(metrics))
                                    {
                                        var suricataMetrics =
                                            JsonSerializer.Deserialize<SuricataServiceMetricsDto>(metrics);
                                        // Rule counts and traffic counters are applied
                                        // independently, so a payload with only one of the two
                                        // sections updates only that part.
                                        if (suricataMetrics?.SuricataRulesStats != null)
                                        {
                                            // Rule counts returned by the DTO helpers are cast to
                                            // int for storage.
                                            dbInstance.LoadedRules = (int)suricataMetrics.GetLoadedRules();
                                            _dbcontext.Entry(dbInstance).Property(x => x.LoadedRules)
                                                .IsModified = true;
                                            dbInstance.FailedRules = (int)suricataMetrics.GetFailedRules();
                                            _dbcontext.Entry(dbInstance).Property(x => x.FailedRules)
                                                .IsModified = true;
                                        }
                                        else
                                        {
                                            _logger.LogDebug(
                                                "Suricata rules stats for instance {InstanceName} of {ServiceName} service in Host {FQDN} are empty, skipping it.",
                                                inputInstance.InstanceName, inputServiceStatus.Name, host.FQDN);
                                        }

                                        if (suricataMetrics?.SuricataCounters != null)
                                        {
                                            // A new metrics object replaces the stored one instead
                                            // of updating it and is stamped with server time.
                                            // Every per-second and total figure comes from the
                                            // DTO's helper methods.
                                            var instanceMetrics = new InstanceMetrics
                                            {
                                                CapturedPacketsPerSecond =
                                                    suricataMetrics.GetCaptureKernelPacketsPerSecond(),
                                                TotalCapturedPackets = suricataMetrics.GetTotalKernelPackets(),
                                                DroppedPacketsPerSecond =
                                                    suricataMetrics.GetDroppedKernelPacketsPerSecond(),
                                                TotalDroppedPackets = suricataMetrics.GetTotalDroppedKernelPackets(),
                                                CaptureErrorsPerSecond = suricataMetrics.GetCaptureErrorsPerSecond(),
                                                TotalCaptureErrors = suricataMetrics.GetTotalCaptureErrors(),
                                                CapturedBytesPerSecond = suricataMetrics.GetCapturedBytesPerSecond(),
                                                TotalCapturedBytes = suricataMetrics.GetTotalCapturedBytes(),
                                                MetricsDate = _dateTimeProvider.UtcNow,
                                            };

                                            dbInstance.Metrics = instanceMetrics;
                                            _dbcontext.Entry(dbInstance).Property(x => x.Metrics).IsModified = true;
                                        }
                                        else
                                        {
                                            _logger.LogDebug(
                                                "Suricata metrics for instance {InstanceName} of {ServiceName} service in Host {FQDN} are empty, skipping it.",
                                                inputInstance.InstanceName, inputServiceStatus.Name, host.FQDN);
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    // The exception is logged at warning level and the raw payload
                                    // only at debug level, which keeps large metrics bodies out of
                                    // normal logs.
                                    _logger.LogWarning(e,
                                        "Error parsing Suricata metrics for instance {InstanceName} of {ServiceName} service in Host {FQDN}: {Msg}",
                                        inputInstance.InstanceName, inputServiceStatus.Name, host.FQDN, e.Message);
                                    _logger.LogDebug(e, "Metrics data: {Metrics}", inputInstance.Metrics.ToString());
                                }
                            }
                        }
                        else
                        {
                            // Instances that are not this IDS get no metrics parsing, but their
                            // status, uptime and timestamp are still updated below.
                            _logger.LogDebug("Service {ServiceName} in Host {FQDN} is not Suricata, skipping it.",
                                inputServiceStatus.Name, host.FQDN);
                        }

                        _logger.LogDebug(
                            "Heartbeat reported monitored interfaces for instance {InstanceName} of {ServiceName} on Host {FQDN}: source={Source}, interfaces=[{Interfaces}], reportedAt={ReportedAt:O}",
                            inputInstance.InstanceName,
                            inputServiceStatus.Name,
                            host.FQDN,
                            inputInstance.MonitoredInterfacesSource ?? "<not-reported>",
                            inputInstance.MonitoredInterfaces == null
                                ? "<not-reported>"
                                : string.Join(",", inputInstance.MonitoredInterfaces),
                            _dateTimeProvider.UtcNow);

                        // Interface handling applies only to instances of this IDS software. It
                        // uses reconciliation when the cluster enables it, otherwise a merge from
                        // the host's reported interfaces, and does nothing when reconciliation is
                        // off and the heartbeat carried no interfaces.
                        if (enableMonitoredInterfaceReconciliation &&
                            dbInstance.TargetSoftwareType == SoftwareType.IDS &&
                            dbInstance.TargetSoftwareName.ToLower() == "Suricata".ToLower())
                        {
                            ReconcileMonitoredInterfacesFromHeartbeat(host, dbInstance, inputInstance,
                                inputServiceStatus.Name);
                        }
                        else if (!enableMonitoredInterfaceReconciliation &&
                                 input.NetworkInterfaces != null && input.NetworkInterfaces.Count > 0 &&
                            dbInstance.TargetSoftwareType == SoftwareType.IDS &&
                            dbInstance.TargetSoftwareName.ToLower() == "Suricata".ToLower())
                        {
                            // The merge reads host.NetworkInterfaces. This branch requires a
                            // non-empty input list, which was already copied onto the host above,
                            // so the merge always sees this heartbeat's list.
                            MergeNetworkInterfacesIntoInstance(host, dbInstance, inputServiceStatus.Name);
                        }

                        // Update the service instance status in the database
                        dbInstance.ActualServiceStatus = inputInstance.Status;
                        // Status is stored exactly as reported, including for inactive instances,
                        // so the stored value always reflects the latest heartbeat.
                        _dbcontext.Entry(dbInstance).Property(x => x.ActualServiceStatus).IsModified = true;

                        if (!string.IsNullOrWhiteSpace(inputInstance.Uptime))
                        {
                            // Accepted uptime values are an abbreviated weekday followed by an
                            // ISO-style date and time, with or without a literal UTC suffix. The
                            // single-s variants allow a one-digit seconds field. Parsing uses the
                            // invariant culture, so weekday names must be English abbreviations.
                            var formats = new[]
                            {
                                "ddd yyyy-MM-dd HH:mm:ss 'UTC'",
                                "ddd yyyy-MM-dd HH:mm:ss",
                                "ddd yyyy-MM-dd HH:mm:s 'UTC'",
                                "ddd yyyy-MM-dd HH:mm:s"
                            };
                            // With DateTimeStyles.None the result has DateTimeKind.Unspecified
                            // even when the UTC suffix is present, because the suffix is matched
                            // only as literal text. A value that does not parse leaves the stored
                            // uptime unchanged.
                            if (DateTime.TryParseExact(inputInstance.Uptime, formats,
                                    System.Globalization.CultureInfo.InvariantCulture,
                                    System.Globalization.DateTimeStyles.None,
                                    out var uptimeDate))
                            {
                                // Update the service instance uptime in the database
                                dbInstance.Uptime = uptimeDate;
                                _dbcontext.Entry(dbInstance).Property(x => x.Uptime).IsModified = true;
                            }
                            else
                            {
                                _logger.LogDebug(
                                    "Could not parse uptime for instance {InstanceName} of {ServiceName} service in Host {FQDN}, uptime value: {Uptime}",
                                    inputInstance.InstanceName, inputServiceStatus.Name, host.FQDN,
                                    inputInstance.Uptime);
                            }
                        }

                        // UpdatedAt is set for every matched instance, even when metrics parsing
                        // failed, so it records when a heartbeat last reached that instance.
                        dbInstance.UpdatedAt = _dateTimeProvider.UtcNow;
                        _dbcontext.Entry(dbInstance).Property(x => x.UpdatedAt).IsModified = true;
                    }
                }

                // One save writes the host fields, the snapshot and all instance changes together.
                await _dbcontext.SaveChangesAsync();
                _logger.LogDebug("Exiting HandleHostHeartbeatAsync successfully");
                return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
            }
            catch (Exception e)
            {
                // Any exception, including one from the save, is logged with its stack trace and
                // reported as BackendError. A failure before the save leaves nothing from this
                // heartbeat persisted.
                _logger.LogError(e, "Error in HandleHostHeartbeatAsync: {Msg}", e.Message);
                _logger.LogDebug(e.ToString());
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError,
                    "Unexpected error encountered while handling host heartbeat.");
            }
        }

        /// <summary>
        /// Builds the instance's interface list from the host's reported interfaces while keeping
        /// monitoring choices. Every host interface appears, marked monitored only if the stored
        /// entry with the same name (ignoring case) was monitored, and stored monitored interfaces
        /// missing from the host are kept. Unmonitored stored entries the host no longer reports
        /// are dropped. The stored list is replaced only when the result differs.
        /// </summary>
        private void MergeNetworkInterfacesIntoInstance(Host host, HostServiceInstance dbInstance, string serviceName)
        {
            // With no host interfaces the stored list is left unchanged rather than emptied.
            if (host.NetworkInterfaces == null || host.NetworkInterfaces.Count == 0)
            {
                _logger.LogDebug(
                    "Skipping network-interface merge for instance of {ServiceName} on Host {FQDN}: host reported no network interfaces.",
                    serviceName,
                    host.FQDN);
                return;
            }

            // Blank names are ignored, and names that differ only by case collapse into one entry;
            // the casing kept is the first one the HashSet sees.
            var hostInterfaces = new HashSet<string>(
                host.NetworkInterfaces
                    .Where(n => !string.IsNullOrWhiteSpace(n)),
                StringComparer.OrdinalIgnoreCase);

            // Stored entries with blank names are ignored here and so are left out of the merged
            // list. ToDictionary throws when two stored names are equal apart from case, and the
            // outer catch then fails the whole heartbeat.
            var existingByName = (dbInstance.Interfaces ?? new List<HostInterface>())
                .Where(i => !string.IsNullOrWhiteSpace(i.Name))
                .ToDictionary(i => i.Name, i => i, StringComparer.OrdinalIgnoreCase);

            var merged = hostInterfaces
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .Select(name => new HostInterface
                {
                    Name = name,
                    IsMonitored = existingByName.TryGetValue(name, out var existing) && existing.IsMonitored
                })
                .ToList();

            // Keeps monitored interfaces that the host no longer reports, so a monitoring choice
            // is not lost when the interface is absent from a report.
            foreach (var existing in existingByName.Values)
            {
                if (existing.IsMonitored && !hostInterfaces.Contains(existing.Name))
                {
                    merged.Add(new HostInterface
                    {
                        Name = existing.Name,
                        IsMonitored = true
                    });
                }
            }

            // Example: the host reports eth0 and ETH1, and the stored list has eth1 monitored,
            // eth2 monitored and eth3 not monitored. The result is eth0=False, ETH1=True,
            // eth2=True, and eth3 is dropped.
            merged = merged
                .OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Both lists are reduced to lowercase name=flag strings in name order, so a change of
            // casing alone does not count as a change. In the example, previous is eth1=True,
            // eth2=True, eth3=False and next is eth0=False, eth1=True, eth2=True, so the list is
            // replaced.
            var previous = (dbInstance.Interfaces ?? new List<HostInterface>())
                .OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
                .Select(i => $"{i.Name?.ToLowerInvariant()}={i.IsMonitored}")
                .ToList();
            var next = merged
                .Select(i => $"{i.Name?.ToLowerInvariant()}={i.IsMonitored}")
                .ToList();

            if (previous.SequenceEqual(next))
            {
                _logger.LogDebug(
                    "Network-interface merge for instance of {ServiceName} on Host {FQDN}: no changes.",
                    serviceName,
                    host.FQDN);
                return;
            }

            // Assigning a new list and flagging the property makes sure the replacement is written
            // by the caller's SaveChangesAsync; this method never saves by itself.
            dbInstance.Interfaces = merged;
            _dbcontext.Entry(dbInstance).Property(x => x.Interfaces).IsModified = true;
            _logger.LogDebug(
                "Merged network interfaces for instance of {ServiceName} on Host {FQDN}. Previous=[{Previous}], New=[{New}]",
                serviceName,
                host.FQDN,
                string.Join(",", previous),
                string.Join(",", next));
        }
}
