/*
 * Creates new versioned configuration sets for a configuration group and deletes groups, reporting
 * every outcome as a ServiceResponse status instead of throwing. CreateNewConfSetAsync validates
 * the requested profile changes, loads the group and its cluster, and takes the highest ConfSet
 * version in the whole cluster. It then gets the logged-in user and asks
 * GetConfGroupLatestInheritedConfAttributesWithHostSpecificSettingsAsync for the resulting
 * attributes. Finally it stages a new set and copies of those attributes in the shared _dbcontext,
 * saving only when asked. DeleteConfGroupAsync moves the group's hosts to the cluster's "Default"
 * group, flags them for update, marks the group, its sets and their attributes for removal, and
 * commits everything with one SaveChangesAsync.
 */
using BrameRix.Data;
using BrameRix.Dtos.ConfGroupDto;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using Microsoft.EntityFrameworkCore;
using BrameRix.Services.ConfSetService;
using BrameRix.Services.Interfaces;
using BrameRix.Services.ConfAttributeService;

namespace BrameRix.Services.ConfGroupService
{
  public partial class ConfGroupService : IConfGroupService
  {
    /// <summary>
    /// Succeeds with true once the new set and its attributes are staged; when saveToDb is false
    /// nothing is written, and the caller must call SaveChangesAsync on the same context to persist
    /// them.
    /// </summary>
    public async Task<ServiceResponse<bool>> CreateNewConfSetAsync(
    ConfGroup confGroup,
    string notes,
    ICollection<ConfigurationProfile>? configurationProfilesToAdd = null,
    ICollection<ConfigurationProfile>? configurationProfilesToRemove = null,
    bool saveToDb = false)
    {
      try
      {
        // Uses null-conditional access because the null check on confGroup comes after this log
        // call; a null profile list is logged as an empty string.
        _logger.LogDebug("Running CreateNewConfSetAsync with ConfGroup: {ConfGroupName} (ID: {ConfGroupId}), Profiles to add: {ProfilesToAdd}, Profiles to remove: {ProfilesToRemove}",
            confGroup?.Name,
            confGroup?.Id,
            string.Join(", ", configurationProfilesToAdd?.Select(p => $"{p.Name} (ID: {p.Id})") ?? new List<string>()),
            string.Join(", ", configurationProfilesToRemove?.Select(p => $"{p.Name} (ID: {p.Id})") ?? new List<string>()));

        if (confGroup == null)
        {
          _logger.LogError("ConfGroup parameter is null");
          return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, "ConfGroup parameter cannot be null");
        }

        // Validate that at least one configuration profile is specified
        bool hasProfilesToAdd = configurationProfilesToAdd != null && configurationProfilesToAdd.Count > 0;
        // An empty collection counts the same as null, so passing two empty lists is rejected just
        // like passing none.
        bool hasProfilesToRemove = configurationProfilesToRemove != null && configurationProfilesToRemove.Count > 0;

        if (!hasProfilesToAdd && !hasProfilesToRemove)
        {
          _logger.LogDebug("No configuration profiles specified for addition or removal");
          return new ServiceResponse<bool>(false, ResponseStatus.BadRequest,
              "At least one configuration profile must be specified for addition or removal");
        }

        // Validate that the same profile is not being both added and removed
        if (hasProfilesToAdd && hasProfilesToRemove && configurationProfilesToAdd != null && configurationProfilesToRemove != null)
        {
          // Conflicts are matched by profile Id, not by object reference. For example, adding Ids
          // {3, 5} and removing {5, 7} intersects to {5}, so the call fails with BadRequest naming
          // profile 5, taking its name from the add list.
          HashSet<long> profilesToAddIds = configurationProfilesToAdd.Select(p => p.Id).ToHashSet();
          HashSet<long> profilesToRemoveIds = configurationProfilesToRemove.Select(p => p.Id).ToHashSet();

          List<long> conflictingProfileIds = profilesToAddIds.Intersect(profilesToRemoveIds).ToList();

          if (conflictingProfileIds.Any())
          {
            List<string> conflictingProfileNames = configurationProfilesToAdd
                .Where(p => conflictingProfileIds.Contains(p.Id))
                .Select(p => $"{p.Name} (ID: {p.Id})")
                .ToList();

            _logger.LogDebug("Configuration profiles cannot be both added and removed in the same operation. Conflicting profiles: {ConflictingProfiles}",
                string.Join(", ", conflictingProfileNames));
            return new ServiceResponse<bool>(false, ResponseStatus.BadRequest,
                "Configuration profiles cannot be both added and removed in the same operation. Conflicting profiles: " +
                string.Join(", ", conflictingProfileNames));
          }
        }

        // Get ConfGroup with Cluster and its ConfSets to determine latest ConfSet version
        ConfGroup? confGroupWithCluster = await _dbcontext.ConfGroups
            .Where(cg => cg.Id == confGroup.Id)
            .Include(cg => cg.Cluster)
            .Include(cg => cg.ConfSets)
            .FirstOrDefaultAsync();

        // Only the Id of the passed confGroup is used; the group is reloaded so its Cluster and
        // ConfSets come from the database.
        if (confGroupWithCluster == null)
        {
          _logger.LogError("ConfGroup with Id: {ConfGroupId} not found", confGroup.Id);
          return new ServiceResponse<bool>(false, ResponseStatus.NotFound, $"ConfGroup with Id: {confGroup.Id} not found");
        }
        if (confGroupWithCluster.Cluster == null)
        {
          _logger.LogError("Cluster for ConfGroup {ConfGroupName} not found", confGroupWithCluster.Name);
          return new ServiceResponse<bool>(false, ResponseStatus.NotFound, "Cluster for ConfGroup " + confGroupWithCluster.Name + " not found");
        }

        _logger.LogDebug("ConfGroup found with Name: {Name} in Cluster: {ClusterName}", confGroupWithCluster.Name, confGroupWithCluster.Cluster.Name);

        // Get latest ConfSet in the cluster
        ConfSet? latestConfSet = await _dbcontext.ConfSets
            .Where(cs => cs.ConfGroup.Cluster.Id == confGroupWithCluster.Cluster.Id)
            .OrderByDescending(cs => cs.Version)
            .FirstOrDefaultAsync();

        // The version query spans every group in the cluster, so versions are cluster-wide: if
        // group A's newest set is 3 and group B's is 7, the new set for A gets version 8. A
        // cluster with no ConfSet at all yields NotFound, so this method cannot create a cluster's
        // first set.
        if (latestConfSet == null)
        {
          _logger.LogError("Latest ConfSet of Cluster {ClusterName} not found", confGroupWithCluster.Cluster.Name);
          return new ServiceResponse<bool>(false, ResponseStatus.NotFound, "Latest ConfSet of Cluster " + confGroupWithCluster.Cluster.Name + " not found");
        }

        _logger.LogDebug("Latest ConfSet in cluster has version: {Version}", latestConfSet.Version);

        // The user name becomes CreatedBy on the new set, so failing to resolve the user stops the
        // operation and passes on that call's status code.
        ServiceResponse<Dtos.UserDtos.UserOutputDto> loggedInUser = await _userService.GetLoggedInUserDetailsAsync();

        if (!loggedInUser.Success)
        {
          _logger.LogError("Could not get logged in user details: {Description}", loggedInUser.ErrorSummary);
          return new ServiceResponse<bool>(false, loggedInUser.StatusCode, "Could not get logged in user details: " + loggedInUser.ErrorSummary);
        }

        // Generate the latest inherited ConfAttributes with host specific settings
        ServiceResponse<(string notes, List<ConfAttribute> confAttributes)> latestConfAttrs =
            await GetConfGroupLatestInheritedConfAttributesWithHostSpecificSettingsAsync(
                confGroupWithCluster.Id,
                new List<Dtos.HostDtos.HostInputDto>(),
                null,
                configurationProfilesToAdd,
                configurationProfilesToRemove);

        // The attribute list was built with an empty host list and null for the third argument,
        // and it already reflects the profile additions and removals. The notes it returns are not
        // used; the caller's notes parameter is stored instead.
        if (!latestConfAttrs.Success)
        {
          _logger.LogError("Could not get latest ConfAttributes for Default ConfGroup: {Description}", latestConfAttrs.ErrorSummary);
          return new ServiceResponse<bool>(false, latestConfAttrs.StatusCode, latestConfAttrs.ErrorSummary);
        }

        // Create new ConfSet
        ConfSet newConfSet = new ConfSet
        {
          Notes = notes,
          ConfGroup = confGroupWithCluster,
          Version = latestConfSet.Version + 1,
          CreatedBy = loggedInUser.Data.UserName,
          CreatedAt = _dateTimeProvider.UtcNow
        };

        // AddAsync only starts tracking the set; no row is written here.
        await _dbcontext.ConfSets.AddAsync(newConfSet);

        // create ConfAttributes in the new config set
        foreach (ConfAttribute confAttr in latestConfAttrs.Data.confAttributes)
        {
          // Each inherited attribute is recreated in the new set from its key, value and profile
          // Id rather than reusing the existing entity.
          ServiceResponse<ConfAttribute?> confAttrRes = await _confAttributeService.CreateConfAttributeAsync(
            confAttr.Key,
            confAttr.Value,
            confAttr.ConfigurationProfile.Id,
            newConfSet,
            false);

          // Returning here leaves the new set and any attributes already created tracked, but
          // unsaved, in _dbcontext.
          if (!confAttrRes.Success)
          {
            _logger.LogError("Failed to create ConfAttribute for key {Key}: {Description}", confAttr.Key, confAttrRes.ErrorSummary);
            return new ServiceResponse<bool>(false, confAttrRes.StatusCode, "Failed to create ConfAttribute for key " + confAttr.Key + ": " + confAttrRes.ErrorSummary);
          }
          _logger.LogDebug("Created ConfAttribute for ConfGroup {ConfGroupName} with key: {Key}", confGroupWithCluster.Name, confAttr.Key);
        }

        // When saveToDb is false, the caller can combine this change with others and commit them
        // in one save.
        if (saveToDb)
        {
          _logger.LogDebug("Saving all changes to database");
          await _dbcontext.SaveChangesAsync();
        }
        _logger.LogDebug("Exiting CreateNewConfSetAsync successfully with new ConfSet ID: {ConfSetId}", newConfSet.Id);
        return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
      }
      catch (Exception ex)
      {
        // Any exception, including one from SaveChangesAsync, becomes a BackendError with a
        // generic message; details appear only in the log.
        _logger.LogError(ex, "Error in CreateNewConfSetAsync: {Message}", ex.Message);
        return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "Unexpected error encountered while creating ConfSet with configuration profile ConfAttribute changes");
      }
    }

    /// <summary>
    /// The injected services are stored in fields that the methods of every part of this partial
    /// class share.
    /// </summary>
    public ConfGroupService(
      BrameRixContext dbcontext,
      IConfSetService confSetService,
      IConfAttributeService confAttributeService,
      IUserService userService,
      IDateTimeProvider dateTimeProvider,
      ILogger<ConfGroupService> logger)
    {
      _dbcontext = dbcontext;
      _confSetService = confSetService;
      _confAttributeService = confAttributeService;
      _userService = userService;
      _dateTimeProvider = dateTimeProvider;
      _logger = logger;
    }

    /// <summary>
    /// Succeeds with true only after the host moves and all deletions are saved together.
    /// </summary>
    public async Task<ServiceResponse<bool>> DeleteConfGroupAsync(DeleteConfGroupInputDto input)
    {
      try
      {
        _logger.LogDebug("running DeleteConfGroupAsync with Id: {Id}", input.Id);
        // Loads the cluster's groups to find the Default group, the hosts to reassign, and each
        // set with its attributes so they can be removed explicitly.
        ConfGroup? confGroup = await _dbcontext.ConfGroups
          .Where(cg => cg.Id == input.Id)
          .Include(cg => cg.Cluster)
            .ThenInclude(cluster => cluster.ConfGroups)
          .Include(cg => cg.Hosts)
          .Include(cg => cg.ConfSets)
          .ThenInclude(cs => cs.ConfAttributes)
          .FirstOrDefaultAsync();

        if (confGroup == null)
        {
          _logger.LogWarning("Config group with Id: {Id} not found", input.Id);
          return new ServiceResponse<bool>(false, ResponseStatus.NotFound, $"Config group with Id: {input.Id} not found");
        }
        _logger.LogDebug("Config Group found with Name: {Name}", confGroup.Name);
        // The Default group is recognised only by the exact, case-sensitive name "Default".
        if (confGroup.Name == "Default")
        {
          _logger.LogWarning("Default Configuration Group can not be deleted");
          return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, "Default Configuration Group can not be deleted.");
        }

        // If the cluster has no group named "Default", this is null and the hosts are assigned a
        // null ConfGroup.
        ConfGroup? defaultConfGroup = confGroup.Cluster.ConfGroups.Where(cg => cg.Name == "Default").FirstOrDefault();

        _logger.LogDebug("Moving hosts from deleted Config Group to the Default Config Group, Hosts: {Fqdns}", string.Join(", ", confGroup.Hosts.Select(x => x.FQDN)));
        foreach (Host host in confGroup.Hosts)
        {
          host.ConfGroup = defaultConfGroup;
          // The host's group and therefore its effective configuration change, so it is marked for
          // a configuration update.
          host.NeedsConfigUpdate = true;
          _logger.LogDebug("setting NeedsConfigUpdate flag for host {Fqdn}", host.FQDN);
        }

        _logger.LogDebug("deleting the config group");
        // Remove only marks the entity as deleted; the host changes and all removals are written
        // together by the single SaveChangesAsync below.
        _dbcontext.Remove(confGroup);

        _logger.LogDebug("deleting the config Sets");
        foreach (ConfSet cs in confGroup.ConfSets)
        {
          _dbcontext.Remove(cs);
        }

        _logger.LogDebug("deleting the config attributes");
        // Attributes come from the sets loaded through ThenInclude; each one is marked for
        // deletion alongside its set.
        foreach (ConfAttribute confAttr in confGroup.ConfSets.SelectMany(cs => cs.ConfAttributes))
        {
          _dbcontext.Remove(confAttr);
        }

        _logger.LogDebug("saving all changes to database");
        await _dbcontext.SaveChangesAsync();
        _logger.LogDebug("Exiting DeleteConfGroupAsync successfully.");
        return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
      }
      catch (Exception ex)
      {
        _logger.LogError(ex, "Error in DeleteConfGroupAsync: {Message}", ex.Message);
        // The full exception text, including the stack trace, is also logged at debug level.
        _logger.LogDebug(ex.ToString());
        return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "Unexpected error encountered while deleting Config Group.");
      }
    }
  }
}
