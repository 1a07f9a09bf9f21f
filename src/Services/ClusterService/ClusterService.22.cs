/*
 * Sensor cluster service that turns requests into stored settings and then into deployment task
 * runs. PrepareNewClusterSetupAsync only computes: it fills host API keys and, when validating,
 * target software settings on the input, asks the configuration group service for the merged
 * settings and generates an SSH key pair, saving nothing. UpdateClusterCapabilitiesAsync and
 * UpdateHostsConfigAsync first write changes through the injected database context and only then
 * hand the cluster id to the task runner, so the saved state is in place when the task runs.
 * UpdatePolicyConfigAsync writes nothing: it reads the cluster's policies, flattens them into
 * transfer objects and passes them as the task input.
 */
using BrameRix.Database;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Dtos.HostDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.CiscoIseService;
using BrameRix.Services.ClusterService.Tasks;
using BrameRix.Services.ClusterService.Utilities;
using BrameRix.Services.ConfGroupService;
using BrameRix.Services.EncryptionService;
using BrameRix.Services.ExternalSubscriberService;
using BrameRix.Services.FileDownloadService;
using BrameRix.Services.SslProfileService;
using Microsoft.EntityFrameworkCore;

namespace BrameRix.Services.ClusterService;

public partial class ClusterService(
    IServiceScopeFactory serviceScopeFactory,
    ILoggerFactory loggerFactory,
    BrameRixDbContext dbcontext,
    IConfGroupService confGroupService,
    IFileDownloadService fileDownloadService,
    IClusterTaskRunnerService taskRunner,
    IAppConfigurationService appConfigurationService,
    ISslProfileService sslProfileService,
    IAwsService awsService,
    ICiscoIseService iseService,
    IEncryptionService encryptionService) : IClusterService
{
    /// <summary>
    /// Dependencies are kept as fields from the primary constructor parameters; _dbcontext is the
    /// one context these methods read and write, so the entities each method loads are tracked
    /// there and its SaveChangesAsync calls persist them.
    /// </summary>
    private readonly ILogger<ClusterService> _logger = loggerFactory.CreateLogger<ClusterService>();
    private readonly BrameRixDbContext _dbcontext = dbcontext;
    private readonly IConfGroupService _confGroupService = confGroupService;
    private readonly IServiceScopeFactory _serviceScopeFactory = serviceScopeFactory;
    private readonly IFileDownloadService _fileDownloadService = fileDownloadService;
    private readonly IClusterTaskRunnerService _taskRunner = taskRunner;
    private readonly IAppConfigurationService _appConfigurationService = appConfigurationService;
    private readonly ISslProfileService _sslProfileService = sslProfileService;
    private readonly IAwsService _awsService = awsService;
    private readonly ICiscoIseService _iseService = iseService;
    private readonly IEncryptionService _encryptionService = encryptionService;

    /// <summary>
    /// Applies a partial capabilities update: null input fields keep the stored values, while
    /// supplied collections replace the stored ones. Changes are saved first and then the
    /// capabilities update task runs for the cluster; a failed task leaves the saved changes in
    /// place.
    /// </summary>
    public async Task<ServiceResponse<ClusterTaskOutputDto>> UpdateClusterCapabilitiesAsync(long clusterId, UpdateClusterCapabilitiesInputDto input)
    {
        _logger.LogDebug("running {MethodName} for ClusterId: {Id} ", nameof(UpdateClusterCapabilitiesAsync), clusterId);
        // The filtered includes load only the certificate bundle, DH parameters and certificate
        // file attachments with their file rows; AsSplitQuery sends the included collections as
        // separate SQL queries instead of one joined query.
        var clusterDb = await _dbcontext.Clusters
                            .Include(c => c.ClusterCapabilities)
                            .Include(c => c.FileStorageAttachments
                                .Where(fsa => fsa.FileStorage.FileType == FileType.ClusterCapabilitiesCertificateBundle
                                    || fsa.FileStorage.FileType == FileType.ClusterCapabilitiesDhParams
                                    || fsa.FileStorage.FileType == FileType.ClusterCapabilitiesCertificate))
                                .ThenInclude(fsa => fsa.FileStorage)
                            .AsSplitQuery()
                            .FirstOrDefaultAsync(c => c.Id == clusterId);

        // A missing cluster returns NotFound before anything is changed.
        if (clusterDb is null) return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.NotFound, $"Cluster with Id: {clusterId} was not found");

        var clusterCapabilitiesDb = clusterDb.ClusterCapabilities;

        // A cluster with no capabilities row is reported as BackendError rather than NotFound,
        // since the cluster itself exists.
        if (clusterCapabilitiesDb is null) return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BackendError, "unexpected backend state (Cluster Capabilities Was Not Found For the Cluster)");

        // Both flags are computed before any field is overwritten, so they compare the stored
        // state with the request. The TACACS flag looks only at the server count: replacing two
        // servers with two different ones leaves it false.
        bool isLocalAaaChanged = input.LocalAaaSettings is not null && clusterCapabilitiesDb.LocalAaaEnabled != input.LocalAaaSettings.Enabled;
        bool isTacacsChanged = input.TacacsServers is not null && clusterCapabilitiesDb.TacasServers.Count() != input.TacacsServers.Count();
        bool shouldUpdateTargetSoftwares = isLocalAaaChanged || isTacacsChanged;

        try
        {
            _logger.LogDebug("updating cluster capabilities");
            // With the ?? pattern below, a null input value keeps the stored value, so these
            // fields can be changed but never cleared to null through this method.
            clusterCapabilitiesDb.NtpAddress = input.NtpAddress ?? clusterCapabilitiesDb.NtpAddress;
            clusterCapabilitiesDb.NtpAuthenticationType = input.NtpAuthenticationType ?? clusterCapabilitiesDb.NtpAuthenticationType;
            clusterCapabilitiesDb.NtpAuthenticationKeyId = input.NtpAuthenticationKeyId ?? clusterCapabilitiesDb.NtpAuthenticationKeyId;
            clusterCapabilitiesDb.NtpAuthenticationKeyValue = input.NtpAuthenticationKeyValue ?? clusterCapabilitiesDb.NtpAuthenticationKeyValue;

            clusterCapabilitiesDb.PubliKeyAuthenticationAccounts = input.PublicKeyAuthenticationAccounts ?? clusterCapabilitiesDb.PubliKeyAuthenticationAccounts;
            clusterCapabilitiesDb.KeyBasedAuthenticationAccounts = input.KeyBasedAuthenticationAccounts ?? clusterCapabilitiesDb.KeyBasedAuthenticationAccounts;

            #region aaa

            // With LocalAaaSettings present, the fallback accounts are always rebuilt: a non-null
            // list replaces every stored account and a null list removes them all. Without
            // LocalAaaSettings the accounts are left untouched.
            if (input.LocalAaaSettings is not null)
            {
                clusterCapabilitiesDb.LocalAaaEnabled = input.LocalAaaSettings.Enabled;

                // New accounts carry the plain password in PlainTextPasswordForUpdate and take the
                // cluster's hash type, defaulting to BCrypt when the cluster has no hash settings
                // yet; a null SshKeys list becomes an empty one.
                if (input.LocalAaaSettings.FallbackAccounts is not null)
                {
                    //remove the existing accounts
                    clusterCapabilitiesDb.LocalAaaFallbackAccounts.Clear();

                    //add the new ones
                    foreach (var account in input.LocalAaaSettings.FallbackAccounts)
                        clusterCapabilitiesDb.LocalAaaFallbackAccounts.Add(new LocalAaaFallbackAccount
                        {
                            AccountType = account.AccountType,
                            Username = account.Username,
                            SshKeys = account.SshKeys?.ToList() ?? [],
                            PlainTextPasswordForUpdate = account.Password,
                            PwdHashType = clusterDb.PasswordHashSettings?.PwdHashType ?? PwdHashType.BCrypt,
                            ClusterCapabilitiesLocalAaaId = clusterCapabilitiesDb.Id
                        });
                }
                else
                    clusterCapabilitiesDb.LocalAaaFallbackAccounts.Clear();
            }

            // A non-null server list replaces all stored servers, so an empty list removes every
            // server, while null leaves them as they are. The shared secret is stored as given.
            if (input.TacacsServers is not null)
            {
                //remove the existing accounts
                clusterCapabilitiesDb.TacasServers.Clear();

                //add the new ones
                foreach (var server in input.TacacsServers)
                    clusterCapabilitiesDb.TacasServers.Add(new TacacsServer
                    {
                        IpAddress = server.IpAddress,
                        Port = server.Port,
                        Secret = server.SharedSecret
                    });
            }
            // Hash settings are created only when the cluster has none and at least one account,
            // new or kept, holds a plain password; BCrypt here matches the default the new
            // accounts took above, so both agree.
            if (clusterDb.PasswordHashSettings is null && clusterCapabilitiesDb.LocalAaaFallbackAccounts.Where(fa => fa.PlainTextPasswordForUpdate is not null).Any())
            {
                clusterDb.PasswordHashSettings = new PasswordHashSettings
                {
                    PwdHashType = PwdHashType.BCrypt
                };
            }
            #endregion

            #region certificate

            //add certificate bundle
            clusterCapabilitiesDb.CertificateBundlePlainText = input.CertificateSettings?.CertificateBundleFileContent ?? clusterCapabilitiesDb.CertificateBundlePlainText;
            // Each certificate part is replaced independently; a request that supplies only the
            // certificate keeps the stored bundle, private key and DH parameters.
            clusterCapabilitiesDb.CertificatePlainText = input.CertificateSettings?.CertificateFileContent ?? clusterCapabilitiesDb.CertificatePlainText;
            clusterCapabilitiesDb.PrivateKeyPlainText = input.CertificateSettings?.PrivateKeyFileContent ?? clusterCapabilitiesDb.PrivateKeyPlainText;
            clusterCapabilitiesDb.DiffieHellmanParametersPlainText = input.CertificateSettings?.DiffieHellmanParametersFileContent ?? clusterCapabilitiesDb.DiffieHellmanParametersPlainText;

            #endregion

            //save cluster capabilities update in database
            _logger.LogDebug("saving cluster capabilities update in database");
            // Saving comes before the task because the task runner is given only the cluster id,
            // so the new values must already be stored when it runs.
            await _dbcontext.SaveChangesAsync();

            //run tasks and get task output
            _logger.LogDebug("running the task");
            // The runner result is checked for Success only, not for its status code; on failure
            // its status and error summary are returned as they are.
            var res = await _taskRunner.UpdateClusterCapabilitiesTaskAsync(clusterDb.Id);

            if (!res.Success)
            {
                _logger.LogError("failed to run the cluster capabilities update task");
                _logger.LogError(res.ErrorSummary);
                return ServiceResponse<ClusterTaskOutputDto>.Fail(res.StatusCode, res.ErrorSummary);
            }

            _logger.LogDebug("parsing the task output");
            return ServiceResponse<ClusterTaskOutputDto>.Succeed(res.Data);
        }
        catch (Exception ex)
        {
            // Any exception during the update, including a failed save, is logged with details but
            // reported to the caller only with a generic BackendError message.
            _logger.LogError("failed to update the cluster capabilities.");
            _logger.LogError(ex, "error encountered: {Msg}", ex.Message);
            return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BackendError, "Something went wrong updating the cluster capabilities.");
        }
    }

    /// <summary>
    /// Updates host basics, interface capture and BPF settings, and a few cluster-level sizes and
    /// schedules, then runs the configuration redeployment task. Nothing here catches exceptions,
    /// so a database or conversion error propagates to the caller.
    /// </summary>
    public async Task<ServiceResponse<ClusterTaskOutputDto>> UpdateHostsConfigAsync(long clusterId, UpdateHostsConfigDto input)
    {
        _logger.LogDebug("{MethodName}: Starting updating hosts ", nameof(UpdateHostsConfigAsync));

        _logger.LogDebug("Getting the cluster from database. id: {Id}", clusterId);
        // Hosts with their alerting attachments and the capabilities with SSL configuration and
        // raw attachments are loaded together, so the steps below change tracked entities.
        var cluster = await _dbcontext.Clusters
                                    .Include(c => c.Hosts)
                                        .ThenInclude(h => h.AlertingChannelAttachments)
                                    .Include(c => c.ClusterCapabilities)
                                        .ThenInclude(cc => cc!.SslConfiguration!)
                                            .ThenInclude(sslc => sslc.ApplyAttachments)
                                    .Include(c => c.ClusterCapabilities)
                                        .ThenInclude(cc => cc!.RawCiscoIseAttachments)
                                    .FirstOrDefaultAsync(c => c.Id == clusterId);

        if (cluster is null) return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.NotFound, $"Cluster with Id: {clusterId} was not found");

        // Each host is saved at the end of its own iteration, so when a later host fails the
        // lookup or the interface count check, earlier hosts are already stored and the method
        // still returns the failure.
        foreach (var inputHost in input.Hosts)
        {
            var dbHost = cluster.Hosts.FirstOrDefault(h => h.Id == inputHost.HostId);
            if (dbHost is null)
            {
                _logger.LogError("{MethodName}: Host with Id : {Id} was not found", nameof(UpdateHostsConfigAsync), inputHost.HostId);
                return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.NotFound, $"Host with Id : {inputHost.HostId} was not found");
            }

            // The request must list exactly as many interfaces as the host has; a host with 4
            // stored interfaces rejects a request listing 3 or 5 with BadRequest.
            if (inputHost.Interfaces.Count != dbHost.Interfaces.Count)
            {
                _logger.LogError("{MethodName}: Host with Id : {Id} has different number of network interfaces", nameof(UpdateHostsConfigAsync), inputHost.HostId);
                return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BadRequest, $"Host with Id : {inputHost.HostId} has different number of network interfaces");
            }

            // update host details
            _logger.LogDebug("updating basic host properties");
            dbHost.Name = inputHost.HostName;
            dbHost.IpAddress = inputHost.HostBackplaneIpAddress;
            // Convert.ToInt16 throws for values outside the short range, for example 70000, and
            // that exception is not caught in this method.
            dbHost.Port = Convert.ToInt16(inputHost.HostPort);
            dbHost.CpuCores = inputHost.CPUCores;
            // The attachment list is replaced with an empty one, so afterwards a host has at most
            // one alerting channel, and none when the request gives no channel id.
            dbHost.AlertingChannelAttachments = [];
            _logger.LogDebug("adding attached alerting channel");
            if (inputHost.HostAttachedAlertingChannelId is not null) dbHost.AlertingChannelAttachments.Add(new InternalAlertingChannelAttachment { InternalAlertingChannelId = inputHost.HostAttachedAlertingChannelId.Value, HostId = inputHost.HostId, ClusterId = cluster.Id });

            // Interfaces are matched by Name against a copy of the stored list; each input
            // interface is expected to name one already on the host.
            List<LiveNetworkInterface> liveNetworkInterfacesDb = new(dbHost.Interfaces);

            foreach (var nicInput in inputHost.Interfaces)
            {
                var dbInput = liveNetworkInterfacesDb!.FirstOrDefault(dbIface =>
                    dbIface.Name == nicInput.Name);

                if (dbInput is null)
                {
                    _logger.LogError("{MethodName}: Network interface {Name} was not found on host with Id : {Id}", nameof(UpdateHostsConfigAsync), nicInput.Name, inputHost.HostId);
                    return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BadRequest, $"Network interface {nicInput.Name} was not found on host with Id : {inputHost.HostId}");
                }

                _logger.LogDebug("updating network interface: {Name}", nicInput.Name);
                _logger.LogDebug("updating the network interface basic properties");
                dbInput!.CaptureEnabled = nicInput.NetworkCaptureEnabled;
                dbInput.PfRingCluster = nicInput.NetworkClusterGroup;
                dbInput.Description = nicInput.Description ?? "";

                _logger.LogDebug("checking if the network interface was assigned to another host");
                // An assignment that belongs to a different host is deleted together with its BPF
                // filter link, so the next step creates a fresh assignment for this host.
                if (dbInput.LiveNetworkInterfaceAssignment is not null && dbInput.LiveNetworkInterfaceAssignment.HostId != dbHost.Id)
                {
                    _logger.LogDebug("removing the old assignment");
                    _dbcontext.LiveNetworkInterfaceAssignments.Remove(dbInput.LiveNetworkInterfaceAssignment);
                    dbInput.LiveNetworkInterfaceAssignment = null;
                    dbInput.LiveNetworkInterfaceAssignmentId = null;
                    dbInput.BPFFilterAssignment = null;
                    dbInput.BPFFilterAssignmentId = null;
                }

                // ??= creates an assignment only when none is left, so an existing assignment for
                // this same host is reused as it is.
                dbInput.LiveNetworkInterfaceAssignment ??= new LiveNetworkInterfaceAssignment
                {
                    HostId = dbHost.Id,
                    ClusterId = cluster.Id,
                    LiveNetworkInterfaceId = dbInput.Id,
                    RegisteredInterfaceId = dbInput.RegisteredInterfaceId,
                    MacAddress = dbInput.MacAddress,
                    BPFFilterAssignment = null,
                    BPFFilterAssignmentId = null

                };

                // A new assignment has no Id yet; it is added and saved right away so the database
                // gives it a key before the BPF filter is attached. An existing assignment already
                // has an Id and skips this.
                if (dbInput.LiveNetworkInterfaceAssignment is not null && dbInput.LiveNetworkInterfaceAssignmentId == null)
                {
                    _dbcontext.LiveNetworkInterfaceAssignments.Add(dbInput.LiveNetworkInterfaceAssignment);
                    await _dbcontext.SaveChangesAsync();
                }


                // A filter object is created when missing so the next branch can set its fields;
                // in the empty-content branch it is detached again.
                dbInput.BPFFilterAssignment ??= new BpfFilterAssignment { Name = "none assigned", Type = "none assigned", FilterContent = "" };

                // Null or empty filter content means no filter: the fields are reset and both the
                // reference and its id are set to null, removing the assignment's link. Otherwise
                // the input name, type and content are copied, with a null name or type stored as
                // empty text.
                if (string.IsNullOrEmpty(nicInput.BpfFilterContent))
                {
                    _logger.LogDebug("the assigned BPF filter was empty");
                    _logger.LogDebug("setting the BPF filter assignment name and type to none assigned");
                    dbInput.BPFFilterAssignment.Name = "none assigned";
                    dbInput.BPFFilterAssignment.Type = "none assigned";
                    dbInput.BPFFilterAssignment.FilterContent = "";
                    dbInput.BPFFilterAssignmentId = null;
                    dbInput.BPFFilterAssignment = null;
                }
                else
                {
                    _logger.LogDebug("setting the assigned BPF filter properties.");
                    dbInput.BPFFilterAssignment.Name = nicInput.BpfFilterName ?? "";
                    dbInput.BPFFilterAssignment.Type = nicInput.BpfFilterType ?? "";
                    dbInput.BPFFilterAssignment.FilterContent = nicInput.BpfFilterContent ?? "";
                }
            }

            await _dbcontext.SaveChangesAsync();
        }

        // Only the first raw attachment is kept: its size is set from the request, null when those
        // settings are absent, and the collection is reset to that single entry, dropping any
        // others from it.
        var rcaEntry = cluster.ClusterCapabilities!.RawCiscoIseAttachments.FirstOrDefault();

        if (rcaEntry is not null)
        {
            rcaEntry.ApproxSizeMegabytes = input.RawCiscoIseSettings?.RawDataFileSize;
            cluster.ClusterCapabilities!.RawCiscoIseAttachments = [rcaEntry];
            _logger.LogDebug("updated the cluster raw cisco ise attached size");
            await _dbcontext.SaveChangesAsync();
            _logger.LogDebug("raw cisco ise attached size saved in database successfully.");
        }
        else
        {
            _logger.LogDebug("raw data cisco ise attachment was not found");
        }

        // The cluster-wide SSL entry is the first one whose first apply attachment has Cluster
        // applicability; it gets the disk alert size from the request, null when not given, and
        // becomes the only entry in the collection.
        if (cluster.SslProfile.Where(ac => ac.ApplyAttachments.FirstOrDefault()?.ApplicabilityType == ApplicabilityType.Cluster).FirstOrDefault() is SslConfiguration sslSnapshotForCluster)
        {
            sslSnapshotForCluster.DiskCapacityAlertingMegabytes = input.SslConfigurationSettings?.DiskCapacityAlertingSizeMegabytes;
            cluster.SslProfile = [sslSnapshotForCluster];
            _logger.LogDebug("updated the cluster ssl capture single file size");
            await _dbcontext.SaveChangesAsync();
            _logger.LogDebug("ssl capture single file size saved in database successfully.");
        }
        else
        {
            _logger.LogDebug("ssl capture single file size was not found");
        }

        if (cluster.ClusterCapabilities!.AutomatedForwardingSettings is not null)
        {
            // The cron expression becomes an empty string when the request has no forwarding
            // settings, so omitting them clears the schedule rather than keeping it.
            cluster.ClusterCapabilities.AutomatedForwardingSettings.AutomatedForwardingReconfigurationCronExpression = input.AutomatedForwardingSettings?.AutomatedForwardingReconfigurationCronExpression ?? "";
            _logger.LogDebug("updated the cluster automated forwarding reconfiguration setting");
            await _dbcontext.SaveChangesAsync();
            _logger.LogDebug("cluster automated forwarding reconfiguration setting saved in database successfully.");
        }
        else
        {
            _logger.LogDebug("cluster automated forwarding setting was not found.");
        }

        // run the config update task.
        var outputRes = await _taskRunner.RunTaskForClusterAsync(
            cluster.Id,
            HostConfigTask.ConfigRedeploymentTaskName,
            new HostConfigTaskInput { IsInitial = false });

        // A null response from the runner is treated as an internal failure rather than a task
        // error.
        if (outputRes is null)
        {
            _logger.LogCritical("Task output was null.");
            return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BackendError, "Internal error.");
        }

        // The call fails when the response is unsuccessful or the task output reports an error;
        // the task's error message is returned with BadRequest, and the database changes saved
        // above stay in place either way.
        if (!outputRes.Success || outputRes.Data.Ansible!.Error)
        {
            _logger.LogError("The cluster capabilities update task failed");
            return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BadRequest, outputRes.Data.Ansible!.ErrorMessage);
        }

        _logger.LogDebug("The hosts and capabilities of cluster updated successfully.");
        return ServiceResponse<ClusterTaskOutputDto>.Succeed(outputRes.Data);
    }

    /// <summary>
    /// Builds the full policy task input from the cluster's stored policies and runs the interface
    /// configuration task, writing nothing to the database. The flags, environment, update option
    /// and comment are passed to the task unchanged.
    /// </summary>
    public async Task<ServiceResponse<ClusterTaskOutputDto>> UpdatePolicyConfigAsync(long clusterId, bool isInitialDeployment, DeploymentEnvironment deploymentEnvironment, UpdateSettingButtonOption updateOption, string? executionComment)
    {
        _logger.LogDebug("{MethodName}: Starting updating policy in cluster with Id: {ClusterId} ", nameof(UpdatePolicyConfigAsync), clusterId);
        _logger.LogDebug("{MethodName}: Fetching the cluster from database", nameof(UpdatePolicyConfigAsync));

        // All five policy objects are loaded with the cluster; the code below uses each of them
        // directly, so each one is expected to exist for the cluster.
        var cluster = await _dbcontext.Clusters
            .Include(c => c.TrafficFilteringAndActionPolicy)
            .Include(c => c.ManagedThreatFeedsCatalog)
            .Include(c => c.UserDefinedThreatFeedsCatalog)
            .Include(c => c.ThreatDetectionPolicy)
            .Include(c => c.NetworkAddressManagementPolicy)
            .FirstOrDefaultAsync(c => c.Id == clusterId);

        if (cluster is null) return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.NotFound, $"Cluster with Id: {clusterId} was not found");

        //grab the lists in one call
        var tfpEnabled = cluster.TrafficFilteringAndActionPolicy.Enabled;
        var tfpRules = cluster.TrafficFilteringAndActionPolicy.Rules;
        // Network groups are split by type into allow and block lists; groups of any other type
        // are left out of the traffic filtering part.
        var tfpAllowlist = cluster.TrafficFilteringAndActionPolicy.NetworkGroups.Where(ng => ng.Type == NetworkGroupType.TrafficFilteringWhitelist).ToList();
        var tfpBlocklist = cluster.TrafficFilteringAndActionPolicy.NetworkGroups.Where(ng => ng.Type == NetworkGroupType.TrafficFilteringBlacklist).ToList();

        _logger.LogDebug("fetching the cluster managed threat feeds catalog.");
        var managedThreatFeeds = cluster.ManagedThreatFeedsCatalog;

        // Managed feeds are selected by provider, and for the second provider also by feed name;
        // only their presence and a few of their fields reach the DTO below.
        var cloudsekThreatFeeds = managedThreatFeeds.ThreatFeeds.Where(t => t.Provider == ThreatFeedProvider.CloudSek) ?? [];

        var cyansUrlhausMalwareThreatFeeds = managedThreatFeeds.ThreatFeeds.Where(t => t.Provider == ThreatFeedProvider.Cyans && t.ThreatFeedName == "URLhaus URL malware list") ?? [];
        var cyansUrlhausArchivedMalwareThreatFeeds = managedThreatFeeds.ThreatFeeds.Where(t => t.Provider == ThreatFeedProvider.Cyans && t.ThreatFeedName == "URLhaus URL malware list") ?? [];

        _logger.LogDebug("fetching the cluster user defined threat feeds catalog.");
        var userDefinedThreatFeedsCatalogFiles = cluster.UserDefinedThreatFeedsCatalog.FileStorageAttachments.ToList();

        // The detection policy's linked lists are reduced to identifiers: group ids, feed names
        // and network group names.
        var tdpThreatListsGroupIds = cluster.ThreatDetectionPolicy.ThreatListGroups.Select(tg => tg.Id).ToList();

        var tdpThreatFeedsNames = cluster.ThreatDetectionPolicy.ThreatFeeds.Select(tf => tf.Name).ToList();

        var tdpThreatListNetworkGroupsNames = cluster.ThreatDetectionPolicy.ThreatListNetworkGroups.Select(ng => ng.Name).ToList();

        var nmp = cluster.NetworkAddressManagementPolicy;

        // The all-sources and all-destinations flags become fixed object names; when a flag is
        // false the literal text not set is sent instead.
        var nmpGlobalSources = nmp.AllSources ? "ALL_SOURCES" : "not set";
        var nmpGlobalDestinations = nmp.AllDestinations ? "ALL_DESTS" : "not set";
        // Recipients are flattened to their email strings.
        var cludterEmailNotificationEmailsList = cluster.EmailNotificationRecipients.Select(e => e.Email).ToList() ?? [];


        _logger.LogDebug("{MethodName}: converting the traffic filtering and action policy database model to dto", nameof(UpdatePolicyConfigAsync));
        // Each rule and group is copied field by field; group entries carry the text of their
        // attached network list file, so that attachment and its file are expected to be loaded
        // for every group.
        var traffixFilteringAndActionPolicyDto = new TrafficFilteringAndActionPolicyDto
        {
            Enabled = tfpEnabled,
            TrafficRules = [.. tfpRules.Select(tfpRule =>
                new TrafficRuleDto
                {
                    Enabled = tfpRule.Enabled,
                    Name = tfpRule.Name,
                    Description = tfpRule.Description,
                    Source = tfpRule.Source,
                    Destination = tfpRule.Destination,
                    IpProtocol = tfpRule.IpProtocol,
                    DestinationPorts = tfpRule.DestinationPorts,
                    VlanTags = tfpRule.VlanTags,
                    IcmpV4MessageTypes = tfpRule.IcmpV4MessageTypes,
                    IcmpV6MessageTypes = tfpRule.IcmpV6MessageTypes,
                    Action = tfpRule.Action
                }
            )],
            AllowlistGroups = [.. tfpAllowlist.Select(nag =>
                new TrafficFilteringWhit3listNetworkAddressGroupDto
                {
                    Name = nag.Name,
                    Description = nag.Description,
                    NetworkListFileContent = nag.NetworkListFileStorageAttachment.FileStorage.TextFileContent
                }
            )],
            BlocklistGroups = [.. tfpBlocklist.Select(nag =>
                new TrafficFilteringBlacklistNetworkAddressGroupDto
                {
                    Name = nag.Name,
                    Description = nag.Description,
                    NetworkListFileContent = nag.NetworkListFileStorageAttachment.FileStorage.TextFileContent
                }
            )]
        };

        _logger.LogDebug("{MethodName}: converting the managed threat feeds database model to dto", nameof(UpdatePolicyConfigAsync));
        var managedThreatFeedsDto = new ManagedThreatFeedsUpdateDto
        {
            CloudSekEnabled = cloudsekThreatFeeds.Where(t => t.ThreatFeedName == "malicious_domains").FirstOrDefault()?.Enabled,

            CloudSekIocType = cloudsekThreatFeeds.Where(t => t.ThreatFeedName == "malicious_domains").FirstOrDefault()?.CyberFeedIocType,

            ManagedThreatFeedsCronExpression = managedThreatFeeds.CronExpression,

            ManagedThreatFeedsEmailRecipients = managedThreatFeeds.EmailReceipients,

            Cyans_URLHaus_Enabled = cyansUrlhausMalwareThreatFeeds.Any(),

            Cyans_URLHaus_archived_Enabled = cyansUrlhausArchivedMalwareThreatFeeds.Any()
        };

        _logger.LogDebug("{MethodName}: converting the user defined threat feeds database model to dto", nameof(UpdatePolicyConfigAsync));
        // Each user-defined catalog file is sent as upload data with its text content, or an empty
        // string when the file has no text.
        var userDefinedThreatFeedsDto = new UserDefinedThreatFeedsDto
        {
            ConfigFiles = [.. userDefinedThreatFeedsCatalogFiles.Select(af => new UserDefinedThreatFeedsConfigFileDto
            {
                File = new ConfigurationFileUploadInputDto
                {
                    Data = af.FileStorage.TextFileContent ?? ""
                }
            })]
        };

        _logger.LogDebug("{MethodName}: converting the threat detecgtion database model to dto", nameof(UpdatePolicyConfigAsync));
        // Rules are copied field by field, including signature, exceptions and sensitivity; the id
        // and name lists gathered above fill the remaining collections.
        var threatDetectionPolicyDto = new ThreatDetectionPolicyDto
        {
            Enabled = cluster.ThreatDetectionPolicy.Enabled,
            Name = cluster.ThreatDetectionPolicy.Name,
            Description = cluster.ThreatDetectionPolicy.Description,
            ThreatListGroups = tdpThreatListsGroupIds,
            ThreatFeeds = tdpThreatFeedsNames,
            ThreatListNetworkGroups = tdpThreatListNetworkGroupsNames,
            Rules = [.. cluster.ThreatDetectionPolicy.Rules.Select(tdp => new TrafficThreatDetectionRuleDto
            {
                Enabled = tdp.Enabled,
                Name = tdp.Name,
                Description = tdp.Description,
                IpProtocol = tdp.IpProtocol,

                VlanTags = tdp.VlanTags,

                DestinationPorts = tdp.DestinationPorts,
                Exceptions = tdp.Exceptions,
                SignatureId = tdp.SignatureId,
                SignatureText = tdp.SignatureText,
                IcmpV4MessageTypes = tdp.IcmpV4MessageTypes,
                IcmpV6MessageTypes = tdp.IcmpV6MessageTypes,
                ClassType = tdp.ClassType,
                Reference = tdp.Reference,
                Sensitivity = tdp.Sensitivity,
                Revision = tdp.Revision
            })]
        };

        // Network objects hold groups first and then pairs in one list; groups are sent with both
        // conversion flags false and no blocklist date, and pairs carry their source and
        // destination text as stored.
        var networkAddressManagementPolicyDto = new NetworkAddressManagementPolicyDto
        {
            DefaultSourceObjectName = nmpGlobalSources,
            DefaultDestinationObjectName = nmpGlobalDestinations,
            NetworkObjects = [
                .. nmp.NetworkGroups.Select(n => new NmpNetworkGroupInputDto{
                    Name = n.Name,
                    Description = n.Description,

                    ConvertToBlocklistDuringUpdate = false,

                    ConvertToAllowlistDuringUpdate = false,

                    NetworkListFileContent = n.NetworkListFileStorageAttachment.FileStorage.TextFileContent,
                    BlocklistDate = null,
                }),
                .. nmp.NetworkPairs.Select(n => new NmpNetworkPairInputDTO{
                    Name = n.Name,
                    Description = n.Description,
                    SourceCommaDelimited = n.Source,
                    DestinationCommaDelimited = n.Destination
                })]
        };


        _logger.LogDebug("{MethodName}: Getting the task output after calling InterfaceConfigurationTaskName", nameof(UpdatePolicyConfigAsync));
        // All DTOs built above go into one task input, so every call sends the complete policy set
        // rather than only the changed parts.
        var outputRes = await _taskRunner.RunTaskForClusterAsync(clusterId, Tasks.InterfaceConfigTask.InterfaceConfigurationTaskName,
           new InterfaceConfigTaskInput
           {
               TrafficFilteringAndActionPolicy = traffixFilteringAndActionPolicyDto,
               ThreatDetectionPolicy = threatDetectionPolicyDto,
               NetworkAddressManagementPolicy = networkAddressManagementPolicyDto,
               ManagedThreatFeedsUpdateDto = managedThreatFeedsDto,
               UserDefinedThreatFeedsDto = userDefinedThreatFeedsDto,

               IsInitial = isInitialDeployment,
               DeploymentEnvironment = deploymentEnvironment,
               UpdateSettingOption = updateOption,
               EmailNotificationRecipients = cludterEmailNotificationEmailsList,
               ExecutionComment = executionComment
           });

        // A null runner response becomes a BackendError with a generic message.
        if (outputRes is null)
        {
            _logger.LogCritical("Task output was null.");
            return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BackendError, "Internal error.");
        }

        // An unsuccessful response or an error flag in the task output fails the call with
        // BadRequest and the task's own error message.
        if (!outputRes.Success || outputRes.Data.Ansible!.Error)
        {
            _logger.LogError("The interface configuration task failed");
            return ServiceResponse<ClusterTaskOutputDto>.Fail(ResponseStatus.BadRequest, outputRes.Data.Ansible!.ErrorMessage);
        }

        _logger.LogDebug("The policy of cluster updated successfully.");

        // On success the task output is returned unchanged.
        return ServiceResponse<ClusterTaskOutputDto>.Succeed(outputRes.Data);
    }
}
