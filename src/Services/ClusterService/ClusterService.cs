/*
 * Accepts the version of a target software that a cluster's hosts actually report as that
 * cluster's expected version. It loads the cluster with its configuration groups and their hosts,
 * finds the named target software, and collects each host's reported version. It refuses when
 * there are no hosts, no host reports a version, the single reported version differs from the one
 * the operator confirmed, or hosts disagree; in that last case each reporting host's version is
 * returned as error detail. Only a version that differs from the stored one is written, together
 * with its major number and the update time.
 */
using BrameRix.Data;
using BrameRix.Dtos;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.AnsiblePlaybookService;
using BrameRix.Services.ConfAttributeService;
using BrameRix.Services.ConfGroupService;
using BrameRix.Services.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameRix.Services.ClusterService;

public partial class ClusterService : IClusterService
{
    private readonly BrameRixContext _dbcontext;
    private readonly IConfGroupService _confGroupService;
    private readonly IConfAttributeService _confAttributeService;
    private readonly IAnsiblePlaybookService _ansiblePlaybookService;
    private readonly IUserService _userService;
    private readonly IEncryptionService _encryptionService;
    private readonly AppConfig _appConfig;
    private readonly ILicenseService _licenseService;
    private readonly IDateTimeProvider _dateTimeProvider;
    private readonly ILogger<ClusterService> _logger;

    /// <summary>
    /// Standard instruction that tells the operator how to apply pending configuration.
    /// </summary>
    internal const string ApplyPendingConfigurationHint = "Apply them with 'Refresh stale config' in the hosts tab, or 'Update Config' on the cluster page, then try again.";

    public async Task<ServiceResponse<bool>> AcceptInstalledTargetSoftwareVersionAsync(long clusterId, AcceptInstalledTargetSoftwareVersionRequest input)
    {
        try
        {
            _logger.LogDebug("Running AcceptInstalledTargetSoftwareVersionAsync for cluster {ClusterId}, software {TargetSoftwareName}", clusterId, input.TargetSoftwareName);

            // Groups and their hosts are eagerly loaded in this one query because the host list
            // below is built only from cluster.ConfGroups.
            var cluster = await _dbcontext.Clusters
                .Where(c => c.Id == clusterId)
                .Include(c => c.ConfGroups)
                .ThenInclude(cg => cg.Hosts)
                .FirstOrDefaultAsync();

            if (cluster == null)
                return ServiceResponse<bool>.Fail(ResponseStatus.NotFound, "Cluster not found.");

            // The name match ignores case, and the first match wins if several entries share a
            // name.
            var targetSoftware = cluster.TargetSoftwares.FirstOrDefault(ts =>
                ts.Name.Equals(input.TargetSoftwareName, StringComparison.OrdinalIgnoreCase));

            if (targetSoftware == null)
                return ServiceResponse<bool>.Fail(ResponseStatus.NotFound,
                    $"Target software '{input.TargetSoftwareName}' not found in cluster '{cluster.Name}'.");

            var hosts = cluster.ConfGroups
                .SelectMany(cg => cg.Hosts)
                .ToList();

            if (hosts.Count == 0)
                return ServiceResponse<bool>.Fail(ResponseStatus.BadRequest,
                    "Cluster has no hosts.");

            // Hosts with no version list, no entry for this software, or a blank version are
            // dropped. With three hosts where two report "7.0.3" and one reports nothing, the
            // hosts count as agreeing on "7.0.3".
            var hostVersions = hosts
                .Select(h => new { Host = h, InstalledVersion = h.ServicesVersion?.FirstOrDefault(sv =>
                    sv.Name.Equals(input.TargetSoftwareName, StringComparison.OrdinalIgnoreCase))?.Version })
                .Where(h => !string.IsNullOrWhiteSpace(h.InstalledVersion))
                .ToList();

            if (hostVersions.Count == 0)
                return ServiceResponse<bool>.Fail(ResponseStatus.BadRequest,
                    "No version data is available for any host. Please refresh host status first.");

            // Versions that differ only in letter case count as one.
            var distinctVersions = hostVersions.Select(h => h.InstalledVersion!).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            // The operator confirmed a version that was shown earlier, so a single reported
            // version that no longer matches it means the data went stale. When hosts disagree,
            // this check is skipped and the next block answers instead.
            if (distinctVersions.Count == 1 && !string.Equals(distinctVersions[0], input.AcceptedVersion, StringComparison.OrdinalIgnoreCase))
            {
                return ServiceResponse<bool>.Fail(ResponseStatus.BadRequest,
                    $"The installed version reported by hosts ({distinctVersions[0]}) no longer matches " +
                    $"the version you confirmed ({input.AcceptedVersion}). Please refresh and try again.");
            }

            if (distinctVersions.Count > 1)
            {
                var errorMessage = $"Hosts have different installed {input.TargetSoftwareName} versions. Ensure all hosts are on the same version before accepting.";
                _logger.LogWarning(errorMessage);

                // One entry per host that reported a version, so hosts without data do not appear
                // in the list.
                var structuredErrorDetails = hostVersions.Select(h => new StructuredErrorDetail
                {
                    Host = h.Host.FQDN,
                    TaskErrors = [new TaskError { Task = $"Check Installed {input.TargetSoftwareName} Version", Message = $"Installed {input.TargetSoftwareName} version: {h.InstalledVersion}" }]
                }).ToList();

                return ServiceResponse<bool>.Fail(ResponseStatus.BadRequest, errorMessage, structuredErrorDetails);
            }

            // A version that already equals the stored one succeeds without saving, so UpdatedAt
            // is left as it was.
            if (string.Equals(input.AcceptedVersion, targetSoftware.Version, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogDebug("Accepted version {Version} matches expected version for cluster {ClusterId}; no update required.",
                    input.AcceptedVersion, clusterId);
                return ServiceResponse<bool>.Succeed(true);
            }

            // Update the expected version
            var parsedVersion = new Version(input.AcceptedVersion);

            targetSoftware.Version = input.AcceptedVersion;
            targetSoftware.MajorVersion = parsedVersion.Major.ToString();

            // The software entry was changed in place, so flagging the whole property makes EF
            // Core write it even if that change is not detected on its own.
            _dbcontext.Entry(cluster).Property(c => c.TargetSoftwares).IsModified = true;
            cluster.UpdatedAt = _dateTimeProvider.UtcNow;
            _dbcontext.Entry(cluster).Property(c => c.UpdatedAt).IsModified = true;
            await _dbcontext.SaveChangesAsync();

            _logger.LogDebug("Accepted installed {TargetSoftwareName} version {AcceptedVersion} as expected version for cluster {ClusterId}",
                input.TargetSoftwareName, input.AcceptedVersion, clusterId);

            return ServiceResponse<bool>.Succeed(true);
        }
        catch (Exception ex)
        {
            // Every failure, including a failed save or a version that cannot be parsed, is logged
            // with the cluster id and returned as a generic backend error rather than thrown.
            _logger.LogError(ex, "Unexpected error in AcceptInstalledTargetSoftwareVersionAsync for cluster {ClusterId}", clusterId);
            return ServiceResponse<bool>.Fail(ResponseStatus.BackendError,
                "An unexpected error occurred while accepting the installed version.");
        }
    }

    private const string SuricataInstancesStartAction = "start";
    private const string SuricataInstancesStopAction = "stop";
}
