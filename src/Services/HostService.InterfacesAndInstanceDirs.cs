/*
 * Folds the interfaces a sensor agent reports in a heartbeat into a stored instance's interface
 * list, marking each one monitored or not, and changes that list only when the result differs from
 * what is stored. It also works out each instance's datasets and iprep directories, either under a
 * fixed per-instance layout or from the instance's own rules and config paths. Finally, it checks
 * that a requesting host has a Suricata IDS instance matching a given name.
 */
using BrameRix.Data;
using BrameRix.Dtos;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Dtos.HostDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.GeneratedFileCaching;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.Interfaces;
using System.Text;

namespace BrameRix.Services
{
    public partial class HostService : IHostService
    {
        /// <summary>
        /// Merges the host's known interfaces with the reported ones, then replaces
        /// dbInstance.Interfaces on the tracked entity. It does not save; persisting the change is
        /// left to whoever saves the context.
        /// </summary>
        private void ReconcileMonitoredInterfacesFromHeartbeat(
            Host host,
            HostServiceInstance dbInstance,
            InstanceStatusInputDto inputInstance,
            string serviceName)
        {
            // A null list means nothing was reported, so the stored interfaces are kept as they
            // are.
            if (inputInstance.MonitoredInterfaces == null)
            {
                _logger.LogDebug(
                    "Skipping monitored-interfaces reconciliation for instance {InstanceName} on Host {FQDN}: agent did not report (older agent).",
                    inputInstance.InstanceName, host.FQDN);
                return;
            }

            var reportedSource = inputInstance.MonitoredInterfacesSource ?? "unknown";
            // An empty list from an unknown source is ignored so it cannot clear every monitored
            // flag. An empty list from a known source goes on and marks all interfaces
            // unmonitored.
            if (inputInstance.MonitoredInterfaces.Count == 0
                && string.Equals(reportedSource, "unknown", StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogDebug(
                    "Skipping monitored-interfaces reconciliation for instance {InstanceName} on Host {FQDN}: agent reported empty set with source=unknown.",
                    inputInstance.InstanceName, host.FQDN);
                return;
            }

            // Blank names are dropped, and names are compared ignoring case, so "eth0" and "ETH0"
            // count as one.
            var reportedSet = new HashSet<string>(
                inputInstance.MonitoredInterfaces.Where(n => !string.IsNullOrWhiteSpace(n)),
                StringComparer.OrdinalIgnoreCase);

            // Every reported name is added to the host's capabilities, even one the host never
            // listed.
            var capabilityNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (host.NetworkInterfaces != null)
            {
                foreach (var capability in host.NetworkInterfaces)
                {
                    if (!string.IsNullOrWhiteSpace(capability))
                        capabilityNames.Add(capability);
                }
            }
            foreach (var reported in reportedSet)
            {
                capabilityNames.Add(reported);
            }

            // For example, capabilities eth0 and eth1 with reported ETH1 give eth0=False and
            // eth1=True. The name keeps the host's casing because HashSet.Add does not replace an
            // existing equal entry.
            var newInterfaces = capabilityNames
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .Select(name => new HostInterface
                {
                    Name = name,
                    IsMonitored = reportedSet.Contains(name)
                })
                .ToList();

            // Both snapshots sort the same way and lowercase names, so a change in casing alone
            // counts as unchanged.
            var previousSnapshot = (dbInstance.Interfaces ?? new List<HostInterface>())
                .OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
                .Select(i => $"{i.Name?.ToLowerInvariant()}={i.IsMonitored}")
                .ToList();
            var newSnapshot = newInterfaces
                .Select(i => $"{i.Name?.ToLowerInvariant()}={i.IsMonitored}")
                .ToList();

            if (previousSnapshot.SequenceEqual(newSnapshot))
            {
                _logger.LogDebug(
                    "Monitored interfaces for instance {InstanceName} of {ServiceName} on Host {FQDN} unchanged (source={Source}).",
                    inputInstance.InstanceName, serviceName, host.FQDN, reportedSource);
                return;
            }

            dbInstance.Interfaces = newInterfaces;
            // The property is flagged modified explicitly so the new list is written on the next
            // save.
            _dbcontext.Entry(dbInstance).Property(x => x.Interfaces).IsModified = true;

            _logger.LogDebug(
                "Reconciled monitored interfaces for instance {InstanceName} of {ServiceName} on Host {FQDN} from heartbeat (source={Source}). Previous=[{Previous}], New=[{New}]",
                inputInstance.InstanceName, serviceName, host.FQDN, reportedSource,
                string.Join(",", previousSnapshot), string.Join(",", newSnapshot));
        }

        /// <summary>
        /// Under the managed layout with instance name "2", both paths sit under
        /// DefaultSuricataConfigDir + "/instance-2". Otherwise "/datasets" and "/iprep" are
        /// appended directly to the directory derived from the instance's metadata.
        /// </summary>
        private static (string DataSetsDir, string IpRepDir) ResolveInstanceDataDirs(
            HostServiceInstance instance,
            Cluster cluster,
            IEnumerable<HostServiceInstance> hostServiceInstances)
        {
            var baseConfigDir = UseBrameRixManagedLayout(cluster)
                ? DefaultSuricataConfigDir
                : ResolveBaseConfigDirFromInstanceMetadata(instance);
            var suricataInstanceName = Utils.ResolveSuricataInstanceName(instance, hostServiceInstances);
            var instanceRoot = baseConfigDir ?? "";

            if (UseBrameRixManagedLayout(cluster))
                instanceRoot = baseConfigDir + "/instance-" + suricataInstanceName;

            var datasetsDir = instanceRoot + "/datasets";
            var ipRepDir = instanceRoot + "/iprep";

            return (datasetsDir, ipRepDir);
        }

        /// <summary>
        /// Clusters use the managed layout when Capabilities is absent or ConfigurationManagement
        /// is set.
        /// </summary>
        private static bool UseBrameRixManagedLayout(Cluster cluster)
        {
            return cluster.Capabilities == null || cluster.Capabilities.ConfigurationManagement;
        }

        private static string ResolveBaseConfigDirFromInstanceMetadata(HostServiceInstance instance)
        {
            // Takes the parent of the rules directory after normalising slashes. For example,
            // "C:\suricata\rules\" becomes "C:/suricata/rules" and then "C:/suricata". A separator
            // at index 0, as in "/rules", gives no usable parent, so the code falls through.
            if (!string.IsNullOrWhiteSpace(instance.RulesDir))
            {
                var normalizedRulesDir = instance.RulesDir.Replace('\\', '/').TrimEnd('/');
                var lastDirSep = normalizedRulesDir.LastIndexOf('/');
                if (lastDirSep > 0)
                    return normalizedRulesDir.Substring(0, lastDirSep);
            }

            // Takes the directory that holds the config file. For example,
            // "/etc/suricata/suricata.yaml" gives "/etc/suricata".
            if (!string.IsNullOrWhiteSpace(instance.ConfigPath))
            {
                var normalizedConfigPath = instance.ConfigPath.Replace('\\', '/');
                var lastFileSep = normalizedConfigPath.LastIndexOf('/');
                if (lastFileSep > 0)
                    return normalizedConfigPath.Substring(0, lastFileSep);
            }

            return DefaultSuricataConfigDir;
        }

        /// <summary>
        /// Works synchronously, and every failure comes back as a NotFound response rather than an
        /// exception.
        /// </summary>
        public ServiceResponse<HostServiceInstance> ValidateHostAndSuricataInstanceAsync(Host host, string instanceName)
        {
            if (host == null)
            {
                this._logger.LogError("Host not found, received a request to get the IDS rules from an unknown host.");
                return new ServiceResponse<HostServiceInstance>(false, ResponseStatus.NotFound, "Host not found, received a request to get the IDS rules from an unknown host.");
            }
            this._logger.LogDebug("Host is {FQDN}", host.FQDN);

            // Keeps IDS instances whose software name is Suricata, ignoring case. Their order here
            // fixes the position numbers used for unnamed instances below.
            var suricataInstances = host.ServicesInstances
                .Where(i => i.TargetSoftwareType == SoftwareType.IDS)
                .Where(i => i.TargetSoftwareName.ToLower() == "Suricata".ToLower())
                .ToList();

            if (suricataInstances == null || suricataInstances.Count == 0)
            {
                this._logger.LogError("Host {FQDN} does not have a valid Suricata instance.", host.FQDN);
                return new ServiceResponse<HostServiceInstance>(false, ResponseStatus.NotFound, "Host " + host.FQDN + " does not have a valid Suricata instance.");
            }

            // A named instance matches its name, ignoring case. An unnamed one matches its 1-based
            // position among the Suricata instances, so an unnamed second entry answers to "2".
            // The first match wins.
            HostServiceInstance? instance = suricataInstances
                .FirstOrDefault(i => (i.Name != null && i.Name.ToLower() == instanceName.ToLower()) || (i.Name == null && ((suricataInstances.IndexOf(i) + 1).ToString() == instanceName)));

            if (instance == null)
            {
                this._logger.LogError("Host {FQDN} does not have a valid Suricata instance with name: {Name}", host.FQDN, instanceName);
                return new ServiceResponse<HostServiceInstance>(false, ResponseStatus.NotFound, "Host " + host.FQDN + " does not have a valid Suricata instance with name: " + instanceName);
            }

            return new ServiceResponse<HostServiceInstance>(true, ResponseStatus.Ok, instance);
        }

        /// <summary>
        /// A UTF-8 encoder that writes no byte-order mark.
        /// </summary>
        private static readonly UTF8Encoding PayloadEncoding = new(false);
    }
}
