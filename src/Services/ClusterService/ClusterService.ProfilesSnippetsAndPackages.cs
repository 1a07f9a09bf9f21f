/*
 * Serves cluster-level read operations of the sensor service. It lists configuration profiles and
 * builds a per-instance Suricata configuration snippet from each service instance's stored rules
 * directory. It also assembles the list of installable Suricata and Filebeat packages by merging
 * fixed OS-default entries with packages found by scanning the built-in and user-custom repository
 * folders. Each public method catches every exception, logs the message at error level and the
 * full exception at debug level, and returns a failed ServiceResponse instead of throwing. The
 * static pending-configuration helpers only filter hosts and format refusal and skip messages; the
 * callers decide when to use them.
 */
using Cronos;
using CsvHelper;
using ICSharpCode.SharpZipLib.Tar;
using BrameRix.Data;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using ICSharpCode.SharpZipLib.GZip;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Security.Cryptography;
using System.Linq;
using System.Text.RegularExpressions;

namespace BrameRix.Services.ClusterService
{
    public partial class ClusterService : IClusterService
    {
        /// <summary>
        /// Returns every configuration profile except those whose lowercased name contains
        /// "legacy", so "Legacy-Base" and "old_LEGACY" are both hidden; the filter runs in the
        /// database query, and the rows are copied field by field into output DTOs.
        /// </summary>
        public async Task<ServiceResponse<List<ConfigurationProfileOutputDto>>> GetConfigurationProfilesAsync()
        {
            try
            {
                // AsNoTracking is enough because the entities are only read and copied into DTOs,
                // never saved.
                var profiles = await _dbcontext.ConfigurationProfiles
                    .Where(cp => !cp.Name.ToLower().Contains("legacy"))
                    .AsNoTracking()
                    .ToListAsync();

                return ServiceResponse<List<ConfigurationProfileOutputDto>>
                    .Succeed(profiles.Select(p => new ConfigurationProfileOutputDto
                    {
                        Id = p.Id,
                        Name = p.Name,
                        Version = p.Version,
                        Description = p.Description,
                        TargetSoftware = p.TargetSoftware
                    }).ToList());
            }
            catch (Exception ex)
            {
                // Any failure, including a database error, becomes a BackendError response with a
                // generic message; the exception text stays in the logs and is not returned to the
                // caller.
                _logger.LogError(ex, "Error in GetConfigurationProfilesAsync: {Message}", ex.Message);
                _logger.LogDebug("{ExceptionDetails}", ex.ToString());
                return ServiceResponse<List<ConfigurationProfileOutputDto>>
                    .Fail(ResponseStatus.BackendError, "Unexpected error encountered while retrieving Configuration Profiles.");
            }
        }

        /// <summary>
        /// Builds, per sensor instance of the given cluster, the Suricata.yaml paragraph
        /// that BrameRix requires before any of its managed rule files can be registered
        /// (rules_management feature). Paths are never assumed to match the BrameRix template: they
        /// come from the instances' stored ConfigPath/RulesDir, so any instance missing them is
        /// reported with an unknown path instead of a guessed snippet.
        /// </summary>
        public async Task<ServiceResponse<List<RulesRegistrationInstanceStatusDto>>> GetRulesRegistrationSnippetAsync(long clusterId)
        {
            try
            {
                // Loads the cluster with its configuration groups, their hosts and each host's
                // service instances as one graph; AsSplitQuery sends a separate SQL query per
                // included collection, avoiding the row multiplication that one joined query
                // across three nested collections would produce.
                var cluster = await _dbcontext.Clusters
                    .Include(c => c.ConfGroups).ThenInclude(cg => cg.Hosts).ThenInclude(h => h.ServicesInstances)
                    .Where(c => c.Id == clusterId)
                    .AsNoTracking()
                    .AsSplitQuery()
                    .FirstOrDefaultAsync();

                // An unknown id is reported as NotFound and logged at error level.
                if (cluster == null)
                {
                    _logger.LogError("Cluster {ClusterId} not found in GetRulesRegistrationSnippetAsync.", clusterId);
                    return ServiceResponse<List<RulesRegistrationInstanceStatusDto>>.Fail(ResponseStatus.NotFound, "Cluster not found.");
                }

                // A cluster with no capabilities record is treated like one with RulesManagement
                // switched off, so both give BadRequest and no snippets are built.
                if (cluster.Capabilities == null || !cluster.Capabilities.RulesManagement)
                {
                    return ServiceResponse<List<RulesRegistrationInstanceStatusDto>>.Fail(ResponseStatus.BadRequest,
                        "RulesManagement capability is not enabled for this cluster.");
                }

                var instances = new List<RulesRegistrationInstanceStatusDto>();
                // Produces exactly one status row per service instance across all hosts of all
                // configuration groups, including instances whose paths are missing; a cluster
                // with no hosts or no instances yields a successful empty list.
                foreach (var host in cluster.ConfGroups.SelectMany(cg => cg.Hosts))
                {
                    foreach (var instance in host.ServicesInstances)
                    {
                        instances.Add(BuildInstanceSnippetStatus(host.Name, instance));
                    }
                }

                return ServiceResponse<List<RulesRegistrationInstanceStatusDto>>.Succeed(instances);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in GetRulesRegistrationSnippetAsync for clusterId {ClusterId}: {Msg}", clusterId, ex.Message);
                _logger.LogDebug("{ExceptionDetails}", ex.ToString());
                return ServiceResponse<List<RulesRegistrationInstanceStatusDto>>
                    .Fail(ResponseStatus.BackendError, "Unexpected error encountered while building rules registration snippet.");
            }
        }

        /// <summary>
        /// Reads only the instance's stored fields and never touches the filesystem or database, so
        /// the snippet reflects what is recorded, not what is on the host.
        /// </summary>
        private static RulesRegistrationInstanceStatusDto BuildInstanceSnippetStatus(string hostName, HostServiceInstance instance)
        {
            var status = new RulesRegistrationInstanceStatusDto
            {
                HostName = hostName,
                InstanceName = instance.Name,
                ConfigPath = instance.ConfigPath,
                RulesDir = instance.RulesDir
            };

            // Both paths must be present even though only RulesDir feeds the snippet text; when
            // either is blank the row is marked PathUnknown and SnippetText is left unset.
            if (string.IsNullOrWhiteSpace(instance.RulesDir) || string.IsNullOrWhiteSpace(instance.ConfigPath))
            {
                status.Status = RulesRegistrationStatus.PathUnknown;
                return status;
            }

            // Trailing slashes are stripped so the rule file paths below do not get a double
            // slash: "/etc/suricata/rules/" becomes "/etc/suricata/rules".
            var rulesDir = instance.RulesDir.TrimEnd('/');
            // The iprep folder is placed beside the rules folder: GetDirectoryName of
            // "/etc/suricata/rules" gives "/etc/suricata". Backslashes are turned back into
            // forward slashes because on Windows the result uses backslash separators, while the
            // snippet targets a Linux path.
            var parentDir = Path.GetDirectoryName(rulesDir)?.Replace('\\', '/');
            // When the rules directory has no parent part, as for a bare relative "rules", the
            // parent is empty and the fixed "/etc/suricata/iprep" is used; otherwise
            // "/etc/suricata" gives "/etc/suricata/iprep".
            var iprepDir = string.IsNullOrEmpty(parentDir) ? "/etc/suricata/iprep" : parentDir.TrimEnd('/') + "/iprep";

            // The text has two blocks in a fixed order: first the dataset limits and reputation
            // settings to append at the end of the file, then the three managed rule files, each
            // an absolute path built from the trimmed rules directory.
            status.SnippetText =
                "# ── BrameRix managed datasets/iprep config ── append at end of suricata.yaml ──\n" +
                "# Required because the stock suricata.yaml ships with conservative dataset\n" +
                "# limits and no IP-reputation paths, which causes datarep/iprep rules to fail\n" +
                "# to load. Suricata's Conf parser lets later flat-dotted keys override earlier\n" +
                "# values, so appending these at end-of-file is safe.\n" +
                "# Must come BEFORE the rule-files block so the dataset limits and IP-reputation\n" +
                "# paths are in place by the time Suricata parses the BrameRix rule files.\n" +
                "datasets.defaults.memcap: 64mb\n" +
                "datasets.defaults.hashsize: 1048576\n" +
                "datasets.limits.single-hashsize: 2097152\n" +
                "datasets.limits.total-hashsizes: 62914560\n" +
                "reputation-categories-file: " + iprepDir + "/categories.txt\n" +
                "default-reputation-path: " + iprepDir + "/\n" +
                "reputation-files:\n" +
                "  - bramerix_ip_indicators.list\n" +
                "# ──────────────────────────────────────────────────────────────────────────────\n" +
                "\n" +
                "# ── BrameRix managed rules ── add to the 'rule-files' section of suricata.yaml ──\n" +
                "rule-files:\n" +
                "  - " + rulesDir + "/bramerix_suricata.rules\n" +
                "  - " + rulesDir + "/bramerix_iprep_indicators.rules\n" +
                "  - " + rulesDir + "/bramerix_datasets_indicators.rules\n" +
                "# ──────────────────────────────────────────────────────────────────────────────";

            // Ready is set only after SnippetText is filled, so a Ready row always carries a
            // snippet.
            status.Status = RulesRegistrationStatus.Ready;
            return status;
        }
        /// <summary>
        /// Builds the package choice list from three sources for both Suricata and Filebeat: fixed
        /// OS-default entries, then packages found in the built-in repository, then those in the
        /// user-custom repository. An exception from any discovery call, such as an unreadable
        /// folder, fails the whole request rather than returning a partial list.
        /// </summary>
        public ServiceResponse<BuiltInTargetSoftwarePackagesOutputDto> GetTargetSoftwaresPackagesOptions()
        {
            try
            {
                _logger.LogDebug("Running GetTargetSoftwaresPackagesOptions");

                // Start with fallback packages
                var discoveredPackages = new List<SoftwarePackage>
                {
                    new()
                    {
                        // These OS-default entries are always offered, whether or not any
                        // repository folder exists, so the returned list is never empty.
                        SoftwareName = "Suricata", Version = Version.Parse("8.0.0"), MajorVersion = "8",
                        Type = SoftwareType.IDS, Repository = RepositoryType.OSDefault
                    },
                    new()
                    {
                        SoftwareName = "Suricata", Version = Version.Parse("7.0.0"), MajorVersion = "7",
                        Type = SoftwareType.IDS, Repository = RepositoryType.OSDefault
                    },
                    new()
                    {
                        SoftwareName = "Filebeat", Version = Version.Parse("9.0.0"), MajorVersion = "9",
                        Type = SoftwareType.LogShipper, Repository = RepositoryType.OSDefault
                    },
                    new()
                    {
                        SoftwareName = "Filebeat", Version = Version.Parse("8.0.0"), MajorVersion = "8",
                        Type = SoftwareType.LogShipper, Repository = RepositoryType.OSDefault
                    },
                    new()
                    {
                        SoftwareName = "Filebeat", Version = Version.Parse("7.0.0"), MajorVersion = "7",
                        Type = SoftwareType.LogShipper, Repository = RepositoryType.OSDefault
                    }
                };

                // Discover built-in Suricata packages
                var builtInSuricataPackages = DiscoverPackagesInRepository("Suricata", RepositoryType.BuiltIn);
                // The logged count is taken after the per-version deduplication done in discovery,
                // so two files for 7.0.3 count once.
                _logger.LogDebug("Discovered {Count} built-in Suricata packages, with versions: {Versions}",
                    builtInSuricataPackages.Count,
                    string.Join(", ", builtInSuricataPackages.Select(p => p.Version?.ToString() ?? "unknown")));
                discoveredPackages.AddRange(builtInSuricataPackages);

                // Discover built-in Filebeat packages
                var builtInFilebeatPackages = DiscoverPackagesInRepository("Filebeat", RepositoryType.BuiltIn);
                _logger.LogDebug("Discovered {Count} built-in Filebeat packages, with versions: {Versions}",
                    builtInFilebeatPackages.Count,
                    string.Join(", ", builtInFilebeatPackages.Select(p => p.Version?.ToString() ?? "unknown")));
                discoveredPackages.AddRange(builtInFilebeatPackages);

                // Discover user-custom Suricata packages
                var userCustomSuricataPackages = DiscoverPackagesInRepository("Suricata", RepositoryType.UserCustom);
                _logger.LogDebug("Discovered {Count} user-custom Suricata packages, with versions: {Versions}",
                    userCustomSuricataPackages.Count,
                    string.Join(", ", userCustomSuricataPackages.Select(p => p.Version?.ToString() ?? "unknown")));
                discoveredPackages.AddRange(userCustomSuricataPackages);

                // Discover user-custom Filebeat packages
                var userCustomFilebeatPackages = DiscoverPackagesInRepository("Filebeat", RepositoryType.UserCustom);
                _logger.LogDebug("Discovered {Count} user-custom Filebeat packages, with versions: {Versions}",
                    userCustomFilebeatPackages.Count,
                    string.Join(", ", userCustomFilebeatPackages.Select(p => p.Version?.ToString() ?? "unknown")));
                discoveredPackages.AddRange(userCustomFilebeatPackages);

                _logger.LogDebug("Exiting GetTargetSoftwaresPackagesOptions successfully");

                // Distinct removes only entries that SoftwarePackage's own equality treats as
                // equal. The sort groups by software name, then orders by the Repository enum
                // value descending, then newest version first, so within one name and repository
                // 8.0.3 comes before 7.0.3.
                return ServiceResponse<BuiltInTargetSoftwarePackagesOutputDto>.Succeed(new BuiltInTargetSoftwarePackagesOutputDto
                {
                    Packages = discoveredPackages
                        .Distinct()
                        .OrderBy(p => p.SoftwareName)
                        .ThenByDescending(p => p.Repository)
                        .ThenByDescending(p => p.Version)
                        .ToList()
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in GetTargetSoftwaresPackagesOptions: {Message}", ex.Message);
                _logger.LogDebug("{ExceptionDetails}", ex.ToString());
                return ServiceResponse<BuiltInTargetSoftwarePackagesOutputDto>
                    .Fail(ResponseStatus.BackendError, "Unexpected error encountered while retrieving built-in target software discoveredPackages.");
            }
        }

        /// <summary>
        /// Lists the packages under the repository root's "&lt;softwareName&gt;/packages" folder,
        /// one entry per distinct version. Throws ArgumentException for an unsupported software
        /// name or for any repository type other than BuiltIn and UserCustom, so OSDefault is never
        /// scanned; a missing folder returns an empty list instead of throwing.
        /// </summary>
        ICollection<SoftwarePackage> DiscoverPackagesInRepository(string softwareName, RepositoryType repositoryType)
        {
            // Guard inputs
            if (!SupportedSoftware.IsValid(softwareName))
            {
                throw new ArgumentException("Invalid software name: " + softwareName + ". Supported software names are: " + string.Join(", ", SupportedSoftware.All));
            }
            if (repositoryType != RepositoryType.BuiltIn && repositoryType != RepositoryType.UserCustom)
            {
                throw new ArgumentException($"Invalid repository type: {repositoryType}. Supported repository types are: {RepositoryType.BuiltIn} and {RepositoryType.UserCustom}");
            }

            string repositoryPath;
            if (repositoryType == RepositoryType.BuiltIn)
            {
                repositoryPath = _appConfig.AdvancedSettings.BuiltInPackagesRepositoryDictionariesPath;
            }
            else
            {
                repositoryPath = _appConfig.AdvancedSettings.UserCustomPackagesRepositoryDictionariesPath;
            }
            // The per-software folder is appended to the configured root, so root "/repo" and
            // "Suricata" give "/repo/Suricata/packages".
            repositoryPath = Path.Combine(repositoryPath, softwareName, "packages");

            if (!Directory.Exists(repositoryPath))
            {
                _logger.LogDebug("DiscoverPackagesInRepository: directory does not exist: {Dir}", repositoryPath);
                return new List<SoftwarePackage>();
            }

            // Match archives in the root AND in any subfolder depth:
            // e.g. Suricata/packages/*.deb, Suricata/packages/7.0.3/Suricata-7.0.3-Ubuntu22.04-x86_64.deb,
            // and deeper OS-agnostic layouts like Suricata/packages/7.0.3/x86_64/Suricata.deb
            // (version numbers are resolved from the folder path, not the file name).
            var debOrRpmPackageRegex = new Regex(@"^" + softwareName.ToLower() + @".*\.(deb|rpm)$", RegexOptions.IgnoreCase);

            // The file name filter is case-insensitive and requires the name to start with the
            // software name and end in .deb or .rpm, so "Suricata.deb" and "suricata-7.0.3.rpm"
            // pass while "libsuricata.deb" or "Suricata.tar.gz" do not; subfolders at every depth
            // are searched.
            List<string> packageFiles = Directory.EnumerateFiles(repositoryPath, "*", SearchOption.AllDirectories)
                .Where(file => debOrRpmPackageRegex.IsMatch(Path.GetFileName(file)))
                .ToList();

            var packages = new List<SoftwarePackage>();
            // This count covers every file that passed the name filter, including ones later
            // skipped for lacking a version folder.
            _logger.LogDebug("DiscoverPackagesInRepository: found {Count} packages for software {SoftwareName} in repository {RepositoryType}", packageFiles.Count, softwareName, repositoryType == RepositoryType.BuiltIn ? "Built-In" : "User-Custom");
            foreach (var packageFile in packageFiles)
            {
                // The version comes only from a folder named with exactly three numeric parts
                // directly under "/<software>/packages/", matched case-insensitively with forward
                // slashes. ".../packages/7.0.3/x86_64/Suricata.deb" yields 7.0.3, while a file
                // placed straight in packages or under a "7.0" folder has no match and is skipped
                // with a warning.
                string pattern = $@"(?i)/{softwareName}/packages/(?<version>\d+\.\d+\.\d+)/";
                var versionMatch = MatchPattern(packageFile, pattern, new List<string> { "version" });
                if (!versionMatch.Success)
                {
                    _logger.LogWarning("Could not determine version for package {Package} in repository {RepositoryType}, Please make sure the packages are placed correctly and full version numbers are included in the folder name, Example: {ExamplePath}", packageFile, repositoryType == RepositoryType.BuiltIn ? "Built-In" : "User-Custom", repositoryPath + "/" + softwareName + "/packages/8.0.3/Ubuntu24/x86_64/Suricata.deb");
                    continue;
                }

                string? versionString = null;
                Version? version = null;
                try
                {
                    // The named group is read from the first match entry. Version construction can
                    // still throw, for example an OverflowException when a part exceeds Int32, and
                    // such files are logged and skipped rather than failing discovery.
                    versionString = versionMatch.Data.First()["version"];
                    version = new Version(versionString);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Could not parse version string '{VersionString}' for package {Package} in repository {RepositoryType}", versionString, packageFile, repositoryType == RepositoryType.BuiltIn ? "Built-In" : "User-Custom");
                    continue;
                }
                _logger.LogDebug("Discovered package: Software={SoftwareName}, Version={Version}, Repository={RepositoryType}", softwareName, version, repositoryType == RepositoryType.BuiltIn ? "Built-In" : "User-Custom");
                // MajorVersion is the first version part as text, so 7.0.3 gives "7", the same
                // form the fallback entries use.
                packages.Add(new SoftwarePackage
                {
                    SoftwareName = softwareName,
                    Version = version,
                    MajorVersion = version.Major.ToString(),
                    Type = SupportedSoftware.GetSoftwareType(softwareName),
                    Repository = repositoryType
                });
            }
            // Files sharing a version collapse to the first one enumerated, so
            // 7.0.3/Ubuntu22/x86_64/Suricata.deb and 7.0.3/RHEL9/Suricata.rpm produce a single
            // 7.0.3 entry; which path wins follows filesystem enumeration order.
            return packages.DistinctBy(p => p.Version).ToList();
        }

        // ---------------------------------------------------------------
        // Pending-configuration guards
        //
        // Hosts with NeedsConfigUpdate = true carry configuration changes that are not applied yet.
        // ---------------------------------------------------------------

        /// <summary>
        /// Filters the hosts carrying configuration changes that are not applied yet.
        /// </summary>
        internal static List<Host> HostsWithPendingConfiguration(IEnumerable<Host> hosts)
        {
            // Returns a new list in input order; an empty or fully applied input gives an empty
            // list.
            return hosts.Where(h => h.NeedsConfigUpdate).ToList();
        }

        /// <summary>
        /// User-facing message for whole-cluster operations refused because of unapplied
        /// configuration. Names the offending hosts and the way out, so the caller can act on it.
        /// </summary>
        internal static string DescribePendingConfigurationRefusal(string operation, IReadOnlyCollection<Host> pendingHosts)
        {
            // The verb follows the host count: one host reads "h1 has", two read "h1, h2 have".
            // Hosts are named by FQDN in the given order, and the shared apply hint is appended
            // after the sentence. An empty collection still produces "have" with no names, so the
            // message reads correctly only for a non-empty set.
            var verb = pendingHosts.Count == 1 ? "has" : "have";
            return $"Cannot {operation}: {string.Join(", ", pendingHosts.Select(h => h.FQDN))} {verb} configuration changes that are not applied yet. " +
                   ApplyPendingConfigurationHint;
        }

        /// <summary>
        /// Status row reported for a host whose rules were left untouched because it carries
        /// unapplied configuration changes.
        /// </summary>
        internal static List<string> DescribeHostsSkippedForPendingConfiguration(IEnumerable<Host> skippedHosts)
        {
            // Returns one message per skipped host, in input order, each naming the host by FQDN
            // and giving the recovery step.
            return skippedHosts.Select(h =>
                $"{h.FQDN} was skipped: it has configuration changes that are not applied yet. " +
                "Apply them with 'Refresh stale config', then run the action on it again.")
                .ToList();
        }

        /// <summary>
        /// Builds the per-host result for a host left out of an operation: Success is false so it
        /// counts as not done, and the description gives the reason without naming the recovery
        /// step.
        /// </summary>
        internal static ClusterHostStatus SkippedForPendingConfiguration(Host host)
        {
            return new ClusterHostStatus
            {
                FQDN = host.FQDN,
                Success = false,
                Description = "Skipped: this host has configuration changes that are not applied yet."
            };
        }
    }
}
