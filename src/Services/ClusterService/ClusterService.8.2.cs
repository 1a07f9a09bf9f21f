/*
 * Lists the Suricata and Filebeat package versions a cluster can target, and removes hosts from a
 * cluster. The options list starts with fixed OS-default entries, then adds packages found on disk
 * in the built-in and user-custom repositories, whose versions are read from the folder path of
 * each .deb or .rpm file. Host removal loads the cluster's configuration groups and hosts, checks
 * that every requested FQDN belongs to that cluster, fetches settings for those hosts, and runs an
 * uninstall playbook. Only then does it delete the host rows, committing them in one save. Both
 * public methods catch every exception and return a BackendError ServiceResponse instead of
 * throwing.
 */
using BrameRix.Data;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Dtos.HostDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.AnsiblePlaybookService;
using BrameRix.Services.ConfGroupService;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BrameRix.Services.ClusterService
{
    public partial class ClusterService : IClusterService
    {


       

        /// <summary>
        /// Returns the fixed OS-default entries together with every discovered repository package,
        /// sorted by software name ascending, then by Repository value descending, then by version
        /// descending. Within one name, entries from the repository type with the higher enum value
        /// come first and newer versions lead, e.g. 8.0.0 before 7.0.0.
        /// </summary>
        public ServiceResponse<BuiltInTargetSoftwarePackagesOutputDto> GetTargetSoftwaresPackagesOptions()
        {
            // Any failure lands in the catch below and becomes a BackendError response. This
            // includes an ArgumentException from DiscoverPackagesInRepository or an I/O error
            // while enumerating directories.
            try
            {
                _logger.LogDebug("Running GetTargetSoftwaresPackagesOptions");

                // Combine everything into one list
                var packages = new List<SoftwarePackage>
                {
                    // UI-preferred built-ins (for display convenience)
                    new() { SoftwareName = "Suricata",  Version = new Version("8.0.0"), MajorVersion = "8", Type = SoftwareType.IDS,        Repository = RepositoryType.OSDefault },
                    new() { SoftwareName = "Suricata",  Version = new Version("7.0.0"), MajorVersion = "7", Type = SoftwareType.IDS,        Repository = RepositoryType.OSDefault },
                    new() { SoftwareName = "Filebeat",  Version = new Version("9.0.0"), MajorVersion = "9", Type = SoftwareType.LogShipper, Repository = RepositoryType.OSDefault },
                    new() { SoftwareName = "Filebeat",  Version = new Version("8.0.0"), MajorVersion = "8", Type = SoftwareType.LogShipper, Repository = RepositoryType.OSDefault },
                    new() { SoftwareName = "Filebeat",  Version = new Version("7.0.0"), MajorVersion = "7", Type = SoftwareType.LogShipper, Repository = RepositoryType.OSDefault },

                };


                // Filesystem discoveries
                var builtInSuricataPackages = DiscoverPackagesInRepository("Suricata", RepositoryType.BuiltIn);
                _logger.LogDebug("Discovered {Count} built-in Suricata packages, with versions: {Versions}", builtInSuricataPackages.Count, string.Join(", ", builtInSuricataPackages.Select(p => p.Version?.ToString() ?? "unknown")));
                packages.AddRange(builtInSuricataPackages);

                // Append order has no effect on the final order, because the list is sorted before
                // it is returned.
                var builtInFilebeatPackages = DiscoverPackagesInRepository("Filebeat", RepositoryType.BuiltIn);
                _logger.LogDebug("Discovered {Count} built-in Filebeat packages, with versions: {Versions}", builtInFilebeatPackages.Count, string.Join(", ", builtInFilebeatPackages.Select(p => p.Version?.ToString() ?? "unknown")));
                packages.AddRange(builtInFilebeatPackages);

                // The user-custom scan works the same way, so a version present in both
                // repositories yields two entries that differ only in Repository.
                var userCustomSuricataPackages = DiscoverPackagesInRepository("Suricata", RepositoryType.UserCustom);
                _logger.LogDebug("Discovered {Count} user-custom Suricata packages, with versions: {Versions}", userCustomSuricataPackages.Count, string.Join(", ", userCustomSuricataPackages.Select(p => p.Version?.ToString() ?? "unknown")));
                packages.AddRange(userCustomSuricataPackages);

                var userCustomFilebeatPackages = DiscoverPackagesInRepository("Filebeat", RepositoryType.UserCustom);
                _logger.LogDebug("Discovered {Count} user-custom Filebeat packages, with versions: {Versions}", userCustomFilebeatPackages.Count, string.Join(", ", userCustomFilebeatPackages.Select(p => p.Version?.ToString() ?? "unknown")));
                packages.AddRange(userCustomFilebeatPackages);

                _logger.LogDebug("Exiting GetTargetSoftwaresPackagesOptions successfully");

                return new ServiceResponse<BuiltInTargetSoftwarePackagesOutputDto>(
                    success: true,
                    statusCode: ResponseStatus.Ok,
                    data: new BuiltInTargetSoftwarePackagesOutputDto
                    {
                        Packages = packages
                            .Distinct()
                            .OrderBy(p => p.SoftwareName)
                            .ThenByDescending(p => p.Repository)
                            .ThenByDescending(p => p.Version)
                            .ToList()
                    }
                );
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in GetTargetSoftwaresPackagesOptions: {Message}", ex.Message);
                _logger.LogDebug(ex.ToString());
                return new ServiceResponse<BuiltInTargetSoftwarePackagesOutputDto>(
                    success: false,
                    statusCode: ResponseStatus.BackendError,
                    description: "Unexpected error encountered while retrieving built-in target software discoveredPackages."
                );
            }
        }



        /// <summary>
        /// Builds "&lt;repository root&gt;/&lt;software&gt;/packages" and recursively lists the
        /// files there whose names start with the software name (case-insensitive) and end in .deb
        /// or .rpm. It takes each package's version from the x.y.z folder that follows "packages".
        /// It returns one SoftwarePackage per distinct version, or an empty collection when the
        /// directory is absent.
        /// </summary>
        private ICollection<SoftwarePackage> DiscoverPackagesInRepository(string softwareName, RepositoryType repositoryType)
        {

            // Validation throws before any filesystem access; the caller's catch turns this into
            // an error response.
            if (!SupportedSoftware.IsValid(softwareName))
            {
                throw new ArgumentException($"Invalid software name: {softwareName}. Supported software names are: {string.Join(", ", SupportedSoftware.All)}");
            }

            // Only these two repository types map to a configured directory, so any other value,
            // such as OSDefault, is rejected.
            if (repositoryType != RepositoryType.BuiltIn && repositoryType != RepositoryType.UserCustom)
            {
                throw new ArgumentException($"Invalid repository type: {repositoryType}. Supported repository types are: {RepositoryType.BuiltIn} and {RepositoryType.UserCustom}");
            }

            string targetSoftwareDictionaryPath;
            if (repositoryType == RepositoryType.BuiltIn)
            {
                targetSoftwareDictionaryPath =
                    _appConfig.AdvancedSettings.BuiltInPackagesRepositoryDictionariesPath;
            }
            else
            {
                targetSoftwareDictionaryPath =
                    _appConfig.AdvancedSettings.UserCustomPackagesRepositoryDictionariesPath;
            }
            // For example, a root of "/repo" and "Suricata" give "/repo/Suricata/packages".
            targetSoftwareDictionaryPath = Path.Combine(targetSoftwareDictionaryPath, softwareName, "packages");

            if (!Directory.Exists(targetSoftwareDictionaryPath))
            {
                _logger.LogDebug("DiscoverPackagesInRepository: directory does not exist: {Dir}", targetSoftwareDictionaryPath);
                // A missing directory is treated as "no packages" rather than as an error.
                return [];
            }

            // Case-insensitive regex for the package prefix and extension
            var debOrRpmPackageRegex = new Regex($"^{softwareName.ToLower()}.*\\.(deb|rpm)$", RegexOptions.IgnoreCase);

            // List only .deb/.rpm files that match the software name prefix
            var packageFilePaths = Directory
                .EnumerateFiles(targetSoftwareDictionaryPath, "*", SearchOption.AllDirectories)
                .Where(file => debOrRpmPackageRegex.IsMatch(Path.GetFileName(file)))
                .ToList();

            var discoveredPackages = new List<SoftwarePackage>();

            _logger.LogDebug("DiscoverPackagesInRepository: found {Count} packages for software {SoftwareName} in repository {RepositoryType}", packageFilePaths.Count, softwareName, repositoryType == RepositoryType.BuiltIn ? "Built-In" : "User-Custom");

            // A file that yields no usable version is logged and skipped, so one misplaced package
            // does not hide the others.
            foreach (var packagePath in packageFilePaths)
            {

                // For "/repo/Suricata/packages/8.0.3/Ubuntu24/x86_64/suricata.deb" this captures
                // "8.0.3". A folder named "8.0" or "v8.0.3" does not match, and the file is
                // skipped with the warning below.
                var pattern = @"(?i)/" + softwareName + @"/packages/(?<version>\d+\.\d+\.\d+)/";// capture version numbers between repository name and target os name

                // Success is checked first; on success the first entry of Data holds the captured
                // groups, keyed by group name.
                var result = MatchPattern(packagePath, pattern, ["version"]);

                if (!result.Success)
                {
                    _logger.LogWarning(
                        "Could not determine version for package {Package} in repository {RepositoryType}, Please make sure the packages are placed correctly and full version numbers are included in the folder name, Example: {ExamplePath}",
                        packagePath, repositoryType == RepositoryType.BuiltIn ? "Built-In" : "User-Custom", targetSoftwareDictionaryPath + "/" + softwareName + "/packages/8.0.3/Ubuntu24/x86_64/Suricata.deb"
                    );
                    continue;
                }
                string versionStr = null;
                Version parsedVersion = null;
                // \d+ accepts any number of digits, so a folder such as "99999999999.0.0" matches
                // the regex but makes the Version constructor throw. That file is then logged and
                // skipped, as is any other failure while reading the captured value.
                try
                {
                    versionStr = result.Data.First()["version"];
                    parsedVersion = new Version(versionStr!);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(
                        ex,
                        "Could not parse version string '{VersionString}' for package {Package} in repository {RepositoryType}",
                        versionStr, packagePath, repositoryType == RepositoryType.BuiltIn ? "Built-In" : "User-Custom"
                    );
                    continue;
                }
                _logger.LogDebug(
                    "Discovered package: Software={SoftwareName}, Version={Version}, Repository={RepositoryType}",
                    softwareName, parsedVersion, repositoryType == RepositoryType.BuiltIn ? "Built-In" : "User-Custom"
                );
                // MajorVersion is taken from the parsed version, so 8.0.3 gives "8".
                discoveredPackages.Add(new SoftwarePackage
                {
                    SoftwareName = softwareName,
                    Version = parsedVersion,
                    MajorVersion = parsedVersion.Major.ToString(),
                    Type = SupportedSoftware.GetSoftwareType(softwareName),
                    Repository = repositoryType
                });
            }

            // Deduplicate by version if multiple files are present for the same version
            return discoveredPackages.DistinctBy(p => p.Version).ToList();
        }

        /// <summary>
        /// Validates the request against the cluster, runs the uninstall playbook, then deletes the
        /// hosts. The playbook's output is returned as the task result.
        /// </summary>
        public async Task<ServiceResponse<ClusterTaskOutputDto>> RemoveHostsFromClusterAsync(long clusterId, RemoveHostsFromClusterDto input)
        {
            try
            {
                _logger.LogDebug("Running RemoveHostsFromClusterAsync with clusterId: {ClusterId} with input: {Input}", clusterId, Utils.GetDtoAsString(input,500));


                // AsNoTracking keeps these entities out of the change tracker. The delete step
                // later loads each host again with tracking, so that Remove acts on tracked
                // entities.
                var cluster = await _dbcontext.Clusters
                              .Where(c => c.Id == clusterId)
                              .Include(c => c.ConfGroups)
                              .ThenInclude(cg => cg.Hosts)
                              .ThenInclude(h => h.ServicesInstances)
                              .AsNoTracking()
                              .FirstOrDefaultAsync();

                if (cluster == null)
                {
                    _logger.LogError("Cluster with id: {Id} not found", clusterId);
                    return new ServiceResponse<ClusterTaskOutputDto>(
                        false,
                        ResponseStatus.NotFound,
                        "Cluster not found."
                    );
                }

                // Hosts from all configuration groups of the cluster are pooled, so a host may be
                // named regardless of which group it is in.
                var hosts = cluster.ConfGroups
                    .SelectMany(cg => cg.Hosts)
                    .ToList();
                // A cluster with no hosts is reported as NotFound, since nothing could be removed
                // from it.
                if (hosts.Count == 0)
                {
                    _logger.LogWarning("Couldn't get Cluster hosts.");
                    return new ServiceResponse<ClusterTaskOutputDto>(
                        false,
                        ResponseStatus.NotFound,
                        "Couldn't get Cluster hosts."
                    );
                }
                _logger.LogDebug("making sure provided hosts do already exist in the system && they belong to the same cluster");
                // If input.Hosts is null, Select throws, and the catch returns a BackendError
                // response.
                var inputFQDNs = input.Hosts.Select(h => h.FQDN).ToList();

                var FQDNs = hosts.Select(h => h.FQDN).ToList();
                // A single unknown FQDN rejects the whole request before any playbook runs or
                // anything is deleted.
                foreach (var fqdn in inputFQDNs)
                {
                    if (!FQDNs.Contains(fqdn))
                    {
                        _logger.LogWarning("Hosts {InputFQDNs} not found in the provided cluster", string.Join(", ", inputFQDNs));
                        return new ServiceResponse<ClusterTaskOutputDto>(
                            false,
                            ResponseStatus.NotFound,
                            "Host(s) not found in the provided cluster."
                        );
                    }
                }
                // Filtering the cluster's own hosts, rather than the input, means a repeated FQDN
                // in the request selects its host only once.
                var hostsToRemove = hosts.Where(h => inputFQDNs.Contains(h.FQDN)).ToList();



                _logger.LogDebug("getting host specific settings");
                // Settings are gathered only for the hosts being removed and are passed to the
                // uninstall playbook.
                var GetConfGroupSettingsRes = _confGroupService.GetHostSpecificSettingsAsJson(hostsToRemove);
                if (!GetConfGroupSettingsRes.Success)
                {
                    _logger.LogError(GetConfGroupSettingsRes.Description);
                    return new ServiceResponse<ClusterTaskOutputDto>(false, GetConfGroupSettingsRes.StatusCode, "failed to get host specific settings: " + GetConfGroupSettingsRes.Description);
                }
                _logger.LogDebug("running playbook to uninstall hosts from cluster");
                var ansibleOutput = await _ansiblePlaybookService.UninstallHostsFromClusterAsync(cluster, hostsToRemove, GetConfGroupSettingsRes.Data);
                // With ForceRemoveUnresponsiveHosts set, a failed playbook does not stop the
                // database removal. The final response still reports success and carries whatever
                // Data the failed playbook result holds.
                if (!ansibleOutput.Success && !input.ForceRemoveUnresponsiveHosts)
                {
                    _logger.LogError("Failed to remove hosts from cluster: {Description}", ansibleOutput.Description);
                    return new ServiceResponse<ClusterTaskOutputDto>(
                        false,
                        ResponseStatus.BackendError,
                        ansibleOutput.Description
                    );
                };

                _logger.LogDebug("removing hosts from database");
                foreach (var fqdn in inputFQDNs)
                {
                    // The lookup matches on FQDN alone and loads a tracked entity that can be
                    // passed to Remove.
                    var host = await _dbcontext.Hosts
                        .Where(h => h.FQDN == fqdn)
                        .FirstOrDefaultAsync();

                    if (host != null)
                    {
                        _logger.LogDebug("removing host: {FQDN}", host.FQDN);
                        _dbcontext.Hosts.Remove(host);
                    }
                    else
                    {
                        // Returning here skips SaveChangesAsync, so no removal from this loop is
                        // persisted, although the uninstall playbook has already run.
                        _logger.LogError("Host(s) not found in the provided cluster");
                        return new ServiceResponse<ClusterTaskOutputDto>(
                            false,
                            ResponseStatus.NotFound,
                            "Host(s) not found in the provided cluster."
                        );
                    }
                }
                _logger.LogDebug("saving all changes to database");
                // One save commits all the queued removals together.
                await _dbcontext.SaveChangesAsync();
                _logger.LogDebug("Exiting RemoveHostsFromClusterAsync successfully.");
                return new ServiceResponse<ClusterTaskOutputDto>(
                    true,
                    ResponseStatus.Ok,
                    ansibleOutput.Data
                );
            }
            catch (Exception ex)
            {
                // The full exception is written at Debug level as well; the caller receives only a
                // generic message.
                _logger.LogError(ex, "Error in RemoveHostsFromClusterAsync: {Message}", ex.Message);
                _logger.LogDebug(ex.ToString());
                return new ServiceResponse<ClusterTaskOutputDto>(
                    false,
                    ResponseStatus.BackendError,
                    "Unexpected error encountered while removing host(s) from cluster."
                );
            }
        }
    }
}
