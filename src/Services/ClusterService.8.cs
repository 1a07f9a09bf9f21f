/*
 * Builds the list of target software packages a cluster can use by merging four fixed Suricata and
 * Filebeat entries, marked as OS-default, with versions found in package file names on disk. It
 * scans a "files" folder beside the Ansible playbooks path for built-in packages, then a "custom"
 * folder under the process's working directory for user-custom ones. Both scans use the same
 * regexes and MatchPattern to turn each name into a full version and a major.minor string. The
 * result is a ServiceResponse that is Ok with the de-duplicated list, or BackendError with a
 * message if anything outside the custom-folder block throws.
 */
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using Cronos;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Exceptions;
using BrameRix.Dtos.ConfigurationProfileDtos;
using BrameRix.Dtos.HostDtos;
using BrameRix.Extensions;
using BrameRix.Hubs.Dtos;
using BrameRix.Hubs.Interfaces;
using BrameRix.Infrastructure;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models.JobTypes.Dtos;
using BrameRix.Resources;
using BrameRix.Services.Interfaces;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Options;
using File = BrameRix.Models.File;

namespace BrameRix.Services
{
    public partial class ClusterService : IClusterService
    {
        /// <summary>
        /// Retrieves Built-in supported target software packages
        /// </summary>
        public async Task<ServiceResponse<BuiltInTargetSoftwarePackagesOutputDto>> GetTargetSoftwaresPackagesOptionsAsync()
        {
            // The method contains no await, so it runs synchronously and returns an already
            // completed task; every failure surfaces through the returned ServiceResponse rather
            // than as a thrown exception.
            try
            {
                _logger.LogDebug("Running GetTargetSoftwaresPackagesOptionsAsync");
                // List of predefined software packages
                var predefinedPackages = new Collection<SoftwarePackage>
                {
                    new()
                    {
                        // The fixed entries carry a single-number MajorVersion such as "7", while
                        // entries discovered on disk below get a major.minor string such as "7.0".
                        SoftwareName = "Suricata",
                        Version = new Version("7.0.0"),
                        MajorVersion = "7",
                        Type = SoftwareType.IDS,
                        Repository = RepositoryType.OSDefault
                    },
                    new()
                    {
                        SoftwareName = "Suricata",
                        Version = new Version("6.0.0"),
                        MajorVersion = "6",
                        Type = SoftwareType.IDS,
                        Repository = RepositoryType.OSDefault
                    },
                    new()
                    {
                        SoftwareName = "Filebeat",
                        Version = new Version("8.0.0"),
                        MajorVersion = "8",
                        Type = SoftwareType.LogShipper,
                        Repository = RepositoryType.OSDefault
                    },
                    new()
                    {
                        SoftwareName = "Filebeat",
                        Version = new Version("7.0.0"),
                        MajorVersion = "7",
                        Type = SoftwareType.LogShipper,
                        Repository = RepositoryType.OSDefault
                    }
                };

                // Path.GetDirectoryName takes the parent of the configured playbooks path, so for
                // a path ending in ".../ansible/playbooks" the scan root is ".../ansible/files".
                var builtInPackagesDir = Path.GetDirectoryName(_appConfig.AdvancedSettings.AnsiblePlaybooksPath)
                                         + Path.DirectorySeparatorChar + "files";
                #region Built-in repo

                // The pattern is not anchored, so it can match anywhere in the file name; it
                // requires "suricata", then a hyphen or underscore, then exactly three
                // dot-separated digit runs captured as "version".
                const string suricataRegexPattern = @"suricata(-|_)(?<version>\d+\.\d+\.\d+)";
                var suricataPackageRegex = new Regex(suricataRegexPattern);
                // The search recurses into subfolders, and the "suricata*" wildcard only narrows
                // candidates before the regex filter. A missing built-in folder makes this call
                // throw, which is caught by the outer handler and fails the whole request.
                var suricataPackages = Directory.EnumerateFiles(builtInPackagesDir, "suricata*", SearchOption.AllDirectories)
                    .Where(file => suricataPackageRegex.IsMatch(Path.GetFileName(file)))
                    .ToList();

                foreach (var file in suricataPackages)
                {
                    // The name is matched a second time through MatchPattern to pull out the named
                    // "version" group. Only the first entry of its Data is read, and a failed
                    // match skips the file.
                    var regexResponse = MatchPattern(Path.GetFileName(file).Trim(), suricataRegexPattern, ["version"]);
                    if (!regexResponse.Success) continue;
                    _logger.LogDebug("built-in Packages Repo: found Suricata package version: {Version}", regexResponse.Data.First()["version"]);
                    // The captured text always holds three numeric parts, so Version parsing
                    // cannot fail on format; a digit run too large for an int would still throw
                    // and reach the outer catch.
                    var buildVersion = new Version(regexResponse.Data.First()["version"]);
                    // For "suricata-7.0.3.rpm" the version is 7.0.3 and this yields Version 7.0,
                    // stored below as the string "7.0".
                    var majorVersion = new Version($"{buildVersion.Major}.{buildVersion.Minor}");
                    predefinedPackages.Add(new SoftwarePackage
                    {
                        SoftwareName = "Suricata",
                        Version = buildVersion,
                        MajorVersion = $"{majorVersion}",
                        Type = SoftwareType.IDS,
                        Repository = RepositoryType.BuiltIn
                    });
                }
                // This mirrors the Suricata pattern for Filebeat, so "filebeat_8.12.2-amd64.deb"
                // captures "8.12.2" and produces a MajorVersion of "8.12".
                const string filebeatRegexPattern = @"filebeat(-|_)(?<version>\d+\.\d+\.\d+)";
                var filebeatPackageRegex = new Regex(filebeatRegexPattern);
                var filebeatPackages = Directory.EnumerateFiles(builtInPackagesDir, "filebeat*", SearchOption.AllDirectories)
                    .Where(file => filebeatPackageRegex.IsMatch(Path.GetFileName(file)))
                    .ToList();

                foreach (var file in filebeatPackages)
                {
                    var regexResponse = MatchPattern(Path.GetFileName(file).Trim(), filebeatRegexPattern, ["version"]);
                    if (!regexResponse.Success) continue;
                    _logger.LogDebug("built-in Packages Repo: found Filebeat package version: {Version}", regexResponse.Data.First()["version"]);
                    var buildVersion = new Version(regexResponse.Data.First()["version"]);
                    var majorVersion = new Version($"{buildVersion.Major}.{buildVersion.Minor}");
                    predefinedPackages.Add(new SoftwarePackage
                    {
                        SoftwareName = "Filebeat",
                        Version = buildVersion,
                        MajorVersion = $"{majorVersion}",
                        Type = SoftwareType.LogShipper,
                        Repository = RepositoryType.BuiltIn
                    });
                }
                #endregion

                #region User-Custom repo
                // The custom scan has its own try so that a failure here is only logged. Packages
                // already added, including any custom ones found before the error, remain in the
                // list and the method still returns Ok.
                try
                {
                    // This path depends on the process's current working directory, not on the
                    // playbooks path, so the same configuration can resolve to different folders
                    // depending on how the process was started.
                    var userCustomPackagesDir = Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar + "custom";
                    if (Directory.Exists(userCustomPackagesDir))
                    {
                        _logger.LogDebug("User-Custom Packages Repo: found directory: {Dir}", userCustomPackagesDir);
                        // The Suricata and Filebeat regex objects built for the built-in scan are
                        // reused here, so custom files must follow the same naming rule to be
                        // picked up.
                        var suricataPackages_ = Directory.EnumerateFiles(userCustomPackagesDir, "suricata*", SearchOption.AllDirectories)
                            .Where(file => suricataPackageRegex.IsMatch(Path.GetFileName(file)))
                            .ToList();

                        foreach (var file in suricataPackages_)
                        {
                            var regexResponse = MatchPattern(Path.GetFileName(file).Trim(), suricataRegexPattern, ["version"]);
                            if (!regexResponse.Success) continue;
                            _logger.LogDebug("User-Custom Packages Repo: found Suricata package version: {Version}", regexResponse.Data.First()["version"]);
                            var buildVersion = new Version(regexResponse.Data.First()["version"]);
                            var majorVersion = new Version($"{buildVersion.Major}.{buildVersion.Minor}");
                            predefinedPackages.Add(new SoftwarePackage
                            {
                                SoftwareName = "Suricata",
                                Version = buildVersion,
                                MajorVersion = $"{majorVersion}",
                                Type = SoftwareType.IDS,
                                Repository = RepositoryType.UserCustom
                            });
                        }

                        var filebeatPackages_ = Directory.EnumerateFiles(userCustomPackagesDir, "filebeat*", SearchOption.AllDirectories)
                            .Where(file => filebeatPackageRegex.IsMatch(Path.GetFileName(file)))
                            .ToList();

                        foreach (var file in filebeatPackages_)
                        {
                            var regexResponse = MatchPattern(Path.GetFileName(file).Trim(), filebeatRegexPattern, ["version"]);
                            if (!regexResponse.Success) continue;
                            _logger.LogDebug("User-Custom Packages Repo: found Filebeat package version: {Version}", regexResponse.Data.First()["version"]);
                            var buildVersion = new Version(regexResponse.Data.First()["version"]);
                            var majorVersion = new Version($"{buildVersion.Major}.{buildVersion.Minor}");
                            predefinedPackages.Add(new SoftwarePackage
                            {
                                SoftwareName = "Filebeat",
                                Version = buildVersion,
                                MajorVersion = $"{majorVersion}",
                                Type = SoftwareType.LogShipper,
                                Repository = RepositoryType.UserCustom
                            });
                        }
                    }
                    else _logger.LogDebug("User-Custom Packages Repo: directory not found: {Dir}", userCustomPackagesDir);
                }
                catch (Exception e)
                {
                    // The error is logged with its message, and the full exception text is logged
                    // again at debug level. This matches the outer handler's pattern.
                    _logger.LogError(e, "Error in while retrieving user custom packages: {Message}", e.Message);
                    _logger.LogDebug(e.ToString());
                }
                #endregion

                _logger.LogDebug("Exiting GetTargetSoftwaresPackagesOptionsAsync successfully");
                // Distinct removes duplicates according to how SoftwarePackage defines equality,
                // which governs whether the same version found in several folders or repositories
                // appears once or several times.
                return new ServiceResponse<BuiltInTargetSoftwarePackagesOutputDto>(true,
                    ResponseStatus.Ok,
                    new BuiltInTargetSoftwarePackagesOutputDto { Packages = predefinedPackages.Distinct().ToList() }
                );
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in GetTargetSoftwaresPackagesOptionsAsync: {Message}", e.Message);
                _logger.LogDebug(e.ToString());
                // The caller receives only a generic message with BackendError; the exception
                // details exist only in the logs written just above.
                return new ServiceResponse<BuiltInTargetSoftwarePackagesOutputDto>(false,
                    ResponseStatus.BackendError, "Unexpected error encountered while retrieving built-in target software packages."
                );
            }
        }
    }
}
