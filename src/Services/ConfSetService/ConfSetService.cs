/*
 * Reads configuration sets and their attributes through the EF Core context, and builds an
 * effective attribute list by laying a set's own attributes over those of the highest-version set
 * in its cluster's group named "Default". GetConfSetWithInheritedConfAttributesAsync loads a set
 * with its group and cluster, then asks GetInheritedConfAttributesAsync for the merged list. That
 * method combines GetNoneInheritedConfAttributesAsync, which returns a set's own attributes, with
 * GetDefaultConfGroupLatestConfSetAsync, which finds the default set. Each async method catches
 * its own exceptions and reports failure as a ServiceResponse carrying a status, so callers check
 * Success and StatusCode and pass a failed status and summary upward unchanged.
 * GetDefaultConfAttributesAsync stands apart and filters attributes flagged IsDefault by software
 * name and profile id.
 */
using BrameRix.Data;
using BrameRix.Dtos.ConfGroupDto;
using BrameRix.Infrastructure.Extensions.DtoMapping;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using Microsoft.EntityFrameworkCore;

namespace BrameRix.Services.ConfSetService
{
    /// <summary>
    /// Stateless apart from the injected context and logger, so every method runs its own queries
    /// and results are not cached between calls.
    /// </summary>
    public class ConfSetService: IConfSetService
    {
        /// <summary>
        /// Every query in this class goes through this context, including the nested calls one
        /// public method makes to another.
        /// </summary>
        private readonly BrameRixContext _dbcontext;
        private readonly ILogger<ConfSetService> _logger;
        public ConfSetService(BrameRixContext dbcontext, ILogger<ConfSetService> logger)
        {
            _dbcontext = dbcontext;
            _logger = logger;
        }
        /// <summary>
        /// Produces the set as a DTO whose ConfAttributes hold the merged list from
        /// GetInheritedConfAttributesAsync rather than the set's own attributes. A missing set or
        /// group gives NotFound, a failed merge passes its status through, and any exception gives
        /// BackendError.
        /// </summary>
        public async Task<ServiceResponse<ConfSetOutputDto>> GetConfSetWithInheritedConfAttributesAsync(long confSetId)
        {
            try
            {
                _logger.LogDebug(
                    "Running GetConfSetWithInheritedConfAttributesAsync with confSetId: {ConfSetId}"
                    , confSetId);

                // AsSplitQuery makes EF Core issue a separate SQL query for each included
                // collection, so the attribute rows are not multiplied by the joined group and
                // cluster rows.
                ConfSet? confSet = await _dbcontext.ConfSets
                    .AsSplitQuery()
                    .Where(cs => cs.Id == confSetId)
                    .Include(cs => cs.ConfAttributes)
                    .ThenInclude(ca => ca.ConfigurationProfile)
                    .Include(c => c.ConfGroup)
                    .ThenInclude(c => c.Cluster)
                    .FirstOrDefaultAsync();
                if (confSet == null)
                {
                    _logger.LogError(
                        "ConfSet with Id: {ConfSetId} not found"
                        , confSetId);
                    return new ServiceResponse<ConfSetOutputDto>(
                        false,
                        ResponseStatus.NotFound,
                        $"ConfSet with Id: {confSetId} not found");
                }
                _logger.LogDebug(
                    "ConfSet found with version: {Version}",
                    confSet.Version);

                // Returning NotFound here means a set without a group never reaches
                // GetInheritedConfAttributesAsync, which reads ConfGroup.Name without a null
                // check.
                if (confSet.ConfGroup == null)
                {
                    _logger.LogError(
                        "Config Group of ConfSet with Id: {ConfSetId} not found"
                        , confSetId);
                    return new ServiceResponse<ConfSetOutputDto>(
                        false,
                        ResponseStatus.NotFound,
                        $"Config Group of ConfSet with Id: {confSetId} not found");
                }
                _logger.LogDebug(
                    "Config Group found with Name: {Name}",
                    confSet.ConfGroup.Name);

                _logger.LogDebug(
                    "getting inherited config attributes of ConfSet with Id: {ConfSetId}",
                    confSetId);
                // Only the id is passed, so the set is queried again inside the call. Item2 of the
                // returned pair holds the DTO list, and Item1 holds the matching entities.
                var inheritedConfAttrsResponse = await GetInheritedConfAttributesAsync(confSetId);
                // Both flags are checked because a response could report Success with a status
                // other than Ok. The inner status, for example NotFound when the cluster has no
                // Default group, is returned as is.
                if (!inheritedConfAttrsResponse.Success
                    || inheritedConfAttrsResponse.StatusCode != ResponseStatus.Ok)
                {
                    _logger.LogError(
                        "could not get inherited config attributes of ConfSet with Id: {ConfSetId}",
                        confSetId);
                    _logger.LogError(inheritedConfAttrsResponse.ErrorSummary);
                    return new ServiceResponse<ConfSetOutputDto>(
                        false,
                        inheritedConfAttrsResponse.StatusCode,
                        inheritedConfAttrsResponse.ErrorSummary);
                }
                // ToDto maps the loaded entity, then its ConfAttributes are overwritten, so the
                // set's own attributes loaded above do not reach the output directly.
                ConfSetOutputDto cg = confSet.ToDto();
                cg.ConfAttributes = inheritedConfAttrsResponse.Data.Item2;
                _logger.LogDebug(
                    "Exiting GetConfSetWithInheritedConfAttributesAsync successfully");
                return new ServiceResponse<ConfSetOutputDto>(
                    true,
                    ResponseStatus.Ok,
                    cg);
            }
            catch (Exception ex)
            {
                // Any exception here, including one thrown by ToDto, becomes BackendError. The
                // full exception text is logged only at debug level.
                _logger.LogError(
                    ex,
                    "Error in GetConfSetWithInheritedConfAttributesAsync: {Message}",
                    ex.Message);
                _logger.LogDebug(ex.ToString());
                return new ServiceResponse<ConfSetOutputDto>(
                    false,
                    ResponseStatus.BackendError,
                    "Unexpected error encountered while retrieving ConfSets with id: " + confSetId.ToString());
            }
        }
        /// <summary>
        /// Returns the set's own attribute entities with ConfigurationProfile loaded and no
        /// merging. A set with no attributes yields Success with an empty list, not NotFound.
        /// </summary>
        public async Task<ServiceResponse<List<ConfAttribute>>> GetNoneInheritedConfAttributesAsync(
            long confSetId)
        {
            try
            {
                _logger.LogDebug(
                    "Running GetNoneInheritedConfAttributesAsync with confSetId: {ConfSetId}",
                    confSetId);

                ConfSet? confSet = await _dbcontext.ConfSets
                    .AsSplitQuery()
                    .Where(cs => cs.Id == confSetId)
                    .Include(cs => cs.ConfAttributes)
                    .ThenInclude(ca => ca.ConfigurationProfile)
                    .FirstOrDefaultAsync();
                if (confSet == null)
                {
                    _logger.LogWarning(
                        "ConfSet with Id: {ConfSetId} not found.",
                        confSetId);
                    return new ServiceResponse<List<ConfAttribute>>(
                        false,
                        ResponseStatus.NotFound,
                        $"ConfSet with Id: {confSetId} not found.");
                }
                _logger.LogDebug(
                    "ConfSet found with version: {Version}",
                    confSet.Version);

                _logger.LogDebug(
                    "Exiting GetNoneInheritedConfAttributesAsync successfully");
                // ToList copies the navigation collection into a List, which the merge in
                // GetInheritedConfAttributesAsync needs for its List.Find lookups.
                return new ServiceResponse<List<ConfAttribute>>(
                    true,
                    ResponseStatus.Ok,
                    confSet.ConfAttributes.ToList());
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    ex,
                    "Error in GetNoneInheritedConfAttributesAsync: {Message}",
                    ex.Message);
                _logger.LogDebug(
                    ex.ToString());
                return new ServiceResponse<List<ConfAttribute>>(
                    false,
                    ResponseStatus.BackendError,
                    "Unexpected error encountered while getting ConfAttributes for ConfSet.");
            }
        }
        
        /// <summary>
        /// Returns a pair: Item1 is the effective attribute entities and Item2 is their DTOs,
        /// flagged by whether the current set overrides them. For a set in the Default group both
        /// items come from its own attributes. For any other group they come from the default set's
        /// attributes, with matching attributes replaced by the current set's.
        /// </summary>
        public async Task<ServiceResponse<(List<ConfAttribute>, List<ConfAttributeOutputDto>)>> GetInheritedConfAttributesAsync(
            long confSetId)
        {
            try
            {
                _logger.LogDebug(
                    "Running GetInheritedConfAttributesAsync with confSetId: {ConfSetId}",
                    confSetId);
                // ==================
                // check if the current config group is Default,
                // then we should return this list as is and do no other actions
                ConfSet? confSet = await _dbcontext.ConfSets
                    .Include(cs => cs.ConfGroup)
                    .Where(cs => cs.Id == confSetId)
                    .FirstOrDefaultAsync();
                // The set is loaded here only so its group name can be read. Its attributes are
                // loaded separately by GetNoneInheritedConfAttributesAsync below.
                if (confSet == null)
                {
                    _logger.LogError(
                        "ConfSet with Id: {ConfSetId} not found.",
                        confSetId);
                    return new ServiceResponse<(List<ConfAttribute>, List<ConfAttributeOutputDto>)>(
                        false,
                        ResponseStatus.NotFound,
                        $"ConfSet with Id: {confSetId} not found.");
                }
                _logger.LogDebug(
                    "ConfSet found with version: {Version}",
                    confSet.Version);

                _logger.LogDebug(
                    "getting the non-inherited config attributes for ConfSet with Id: {ConfSetId}",
                    confSetId);
                // The set's own attributes are fetched before the branch because both the Default
                // path and the merge path need them.
                var nonInheritedConfAttrsResponse = await GetNoneInheritedConfAttributesAsync(confSetId);
                if (!nonInheritedConfAttrsResponse.Success
                    || nonInheritedConfAttrsResponse.StatusCode != ResponseStatus.Ok)
                {
                    _logger.LogError(
                        "could not get the non-inherited config attributes for ConfSet with Id: {ConfSetId}",
                        confSetId);
                    _logger.LogError(nonInheritedConfAttrsResponse.ErrorSummary);
                    return new ServiceResponse<(List<ConfAttribute>, List<ConfAttributeOutputDto>)>(
                        false,
                        nonInheritedConfAttrsResponse.StatusCode,
                        nonInheritedConfAttrsResponse.ErrorSummary);
                }

                // The comparison is exact and case-sensitive. If ConfGroup were null the
                // dereference would throw, and the catch below would turn that into BackendError.
                if (confSet.ConfGroup.Name == "Default")
                {
                    _logger.LogDebug(
                        "this is a default config group, "
                        + "returning the non-inherited list of config attributes");
                    _logger.LogDebug(
                        "Exiting GetInheritedConfAttributesAsync successfully");
                    // Both items come from the same list. Every DTO gets false as its first flag
                    // and the attribute's own Value as its second argument, so nothing is marked
                    // as overridden.
                    return new ServiceResponse<(List<ConfAttribute>, List<ConfAttributeOutputDto>)>(
                        true,
                        ResponseStatus.Ok,
                        (
                            nonInheritedConfAttrsResponse.Data,
                            nonInheritedConfAttrsResponse.Data
                                .Select(attr => attr.ToDto(false, attr.Value))
                                .ToList()
                        ));
                }

                // ==================
                // if current conf set of the target clluster is not part of the default conf group,
                // we merge the current conf sets conf attributes (that are list in the first step)
                // with conf attributes of the default conf sets conf group

                _logger.LogDebug(
                    "this is a custom config group, "
                    + "we merge the config attributes from this group and the Default Config Group.");

                // get the latest conf set of the default conf group
                _logger.LogDebug(
                    "getting the latest ConfSet of the Default Config Group.");
                // The current set's id is passed, not a default set's id; the helper walks from
                // this set through its group and cluster to the Default group.
                var latestDefaultConfSetResponse = await GetDefaultConfGroupLatestConfSetAsync(confSetId);
                if (!latestDefaultConfSetResponse.Success
                    || latestDefaultConfSetResponse.StatusCode != ResponseStatus.Ok)
                {
                    _logger.LogError(
                        "could not get the latest ConfSet of the Default Config Group for ConfSet with Id: {ConfSetId}",
                        confSetId);
                    _logger.LogError(latestDefaultConfSetResponse.ErrorSummary);
                    return new ServiceResponse<(List<ConfAttribute>, List<ConfAttributeOutputDto>)>(
                        false,
                        latestDefaultConfSetResponse.StatusCode,
                        latestDefaultConfSetResponse.ErrorSummary);
                }

                _logger.LogDebug(
                    "got the latest ConfSet of the Default Config Group with version: {Version} and Id: {Id}",
                    latestDefaultConfSetResponse.Data.Version,
                    latestDefaultConfSetResponse.Data.Id);

                // get the none inherited conf attributes of the default conf sets conf group
                _logger.LogDebug(
                    "getting the none inherited Config attributes of the ConfSet with Id: {Id}",
                    latestDefaultConfSetResponse.Data.Id);
                // These default-set attributes form the base of the merge. Its length and order
                // fix the length and order of both output lists.
                var defaultConfAttrsResponse = await GetNoneInheritedConfAttributesAsync(
                    latestDefaultConfSetResponse.Data.Id);
                if (!defaultConfAttrsResponse.Success
                    || defaultConfAttrsResponse.StatusCode != ResponseStatus.Ok)
                {
                    _logger.LogError(
                        "could not get the none inherited Config attributes for ConfSet with Id: {ConfSetId}",
                        confSetId);
                    _logger.LogError(defaultConfAttrsResponse.ErrorSummary);
                    return new ServiceResponse<(List<ConfAttribute>, List<ConfAttributeOutputDto>)>(
                        false,
                        defaultConfAttrsResponse.StatusCode,
                        defaultConfAttrsResponse.ErrorSummary);
                }
                _logger.LogDebug(
                    "got {Count} none inherited Config attributes for ConfSet with Id: {ConfSetId}",
                    defaultConfAttrsResponse.Data.Count,
                    confSetId);

                // Overriding logic goes here. for that,
                // we iterate over the conf attribute set that needs an inheritance from the default config group,
                // and for each attribute,
                // we check if there is an attribute in the current conf set, with the same key.
                // if there is, we choose the value of the attribute in the current conf set
                // instead of the default conf set.
                // if there isn't any, we just use the value in the default conf set
                //
                // In the follow lambda expression the "attr" is each default config attribute
                _logger.LogDebug(
                    "finally return the merged list");
                // The merge walks the default list and replaces each entry with the first
                // attribute of the current set that has the same TargetSoftware and Key. For
                // example, with default (A,k1,1),(A,k2,2) and current (A,k2,9),(A,k3,5), Item1 is
                // [default k1, current k2 with 9]. Current attributes whose key is not in the
                // default list, such as k3, do not appear.
                return new ServiceResponse<(List<ConfAttribute>, List<ConfAttributeOutputDto>)>(
                    true,
                    ResponseStatus.Ok,
                    (
                        defaultConfAttrsResponse.Data.Select(attr =>
                        {
                            // List.Find scans linearly and returns the first match, so with
                            // duplicate keys in the current set only the earliest one is used. The
                            // whole merge costs default count times current count comparisons.
                            ConfAttribute? overridingAttr = nonInheritedConfAttrsResponse.Data.Find(
                                oca => oca.TargetSoftware == attr.TargetSoftware && oca.Key == attr.Key);
                            if (overridingAttr == null)
                            {
                                // These per-attribute log calls run while ToList materializes the
                                // projection, before the response is built.
                                _logger.LogDebug(
                                    "Config attribute with Key: {Key} is NOT in the overriding list",
                                    attr.Key);
                                return attr;
                            }
                            _logger.LogDebug(
                                "Config attribute with Key: {Key} is IN the overriding list",
                                attr.Key);
                            return overridingAttr;
                        })
                        .ToList(),
                        defaultConfAttrsResponse.Data.Select(attr =>
                        {
                            // This second pass repeats the same lookup so Item2 lines up index by
                            // index with Item1.
                            ConfAttribute? overridingAttr = nonInheritedConfAttrsResponse.Data.Find(
                                oca => oca.TargetSoftware == attr.TargetSoftware && oca.Key == attr.Key);
                            if (overridingAttr == null)
                            {
                                return attr.ToDto(false, attr.Value);
                            }
                            // For an overridden attribute the DTO is built from the overriding
                            // entity with flag true. The second argument is the default
                            // attribute's Value, the same argument the non-overridden branch
                            // passes.
                            return overridingAttr.ToDto(true, attr.Value);
                        })
                        .ToList()
                    ));
            }
            catch (Exception ex)
            {
                // Any exception, including one from the nested calls or the merge projections, is
                // reported as BackendError with the requested id in the message.
                _logger.LogError(
                    ex,
                    "Error in GetInheritedConfAttributesAsync: {Message}",
                    ex.Message);
                _logger.LogDebug(ex.ToString());
                return new ServiceResponse<(List<ConfAttribute>, List<ConfAttributeOutputDto>)>(
                    false,
                    ResponseStatus.BackendError,
                    "Unexpected error encountered while getting ConfAttributes for ConfSetId: " + confSetId.ToString());
            }
        }

        /// <summary>
        /// Walks from the given set to its cluster, finds the cluster's group named "Default" and
        /// returns that group's set with the highest Version. Every step that finds nothing returns
        /// NotFound.
        /// </summary>
        private async Task<ServiceResponse<ConfSet>> GetDefaultConfGroupLatestConfSetAsync(
            long confSetId)
        {
            try
            {
                _logger.LogDebug(
                    "Running GetDefaultConfGroupLatestConfSetAsync with confSetId: {ConfSetId}",
                    confSetId);

                // The chain loads every group of the cluster and every set of those groups, so the
                // search for the Default group and its latest set below runs in memory without
                // more queries.
                ConfSet? confSet = await _dbcontext.ConfSets
                    .AsSplitQuery()
                    .Where(cs => cs.Id == confSetId)
                    .Include(cs => cs.ConfGroup)
                    .ThenInclude(cg => cg.Cluster)
                    .ThenInclude(c => c.ConfGroups)
                    .ThenInclude(cg => cg.ConfSets)
                    .FirstOrDefaultAsync();

                if (confSet == null)
                {
                    _logger.LogError(
                        "ConfSet with Id: {ConfSetId} not found.", confSetId);
                    return new ServiceResponse<ConfSet>(
                        false,
                        ResponseStatus.NotFound,
                        $"ConfSet with Id: {confSetId} not found.");
                }

                _logger.LogDebug(
                    "ConfSet found with version: {Version}",
                    confSet.Version);

                // A null at any step, whether group, cluster or groups collection, leaves
                // defaultConfGroup null and gives NotFound. If several groups are named "Default",
                // the first in loaded order is used.
                ConfGroup? defaultConfGroup = confSet.ConfGroup?
                    .Cluster
                    ?.ConfGroups
                    ?.FirstOrDefault(cg => cg.Name == "Default");
                if (defaultConfGroup == null)
                {
                    _logger.LogError(
                        "Default Config Group for ConfSet with Id: {ConfSetId} not found.",
                        confSetId);
                    return new ServiceResponse<ConfSet>(
                        false,
                        ResponseStatus.NotFound,
                        $"Default Config Group for ConfSet with Id: {confSetId} not found.");
                }

                // Sets with Id 0 are skipped. Ordering by Version descending picks the highest,
                // for example versions 1, 3 and 2 give the set with 3. Ties go to whichever set
                // comes first in the loaded collection, and an empty group gives null.
                ConfSet? latestConfSet = defaultConfGroup.ConfSets
                    .Where(cs => cs.Id != 0)
                    .OrderByDescending(cs => cs.Version)
                    .FirstOrDefault();

                if (latestConfSet == null)
                {
                    _logger.LogError(
                        "Default Config Group latest ConfSet not found.");
                    return new ServiceResponse<ConfSet>(
                        false,
                        ResponseStatus.NotFound,
                        "Default Config Group latest ConfSet not found.");
                }

                _logger.LogDebug(
                    "Default Config Group latest ConfSet found with version: {Version} and Id: {Id}",
                    latestConfSet.Version,
                    latestConfSet.Id);
                _logger.LogDebug(
                    "Exiting GetDefaultConfGroupLatestConfSetAsync successfully");
                // The entity is returned as loaded, and its caller uses only its Id and Version.
                return new ServiceResponse<ConfSet>(
                    true,
                    ResponseStatus.Ok,
                    latestConfSet);
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    ex,
                    "Error in GetDefaultConfGroupLatestConfSetAsync: {Message}",
                    ex.Message);
                _logger.LogDebug(ex.ToString());
                return new ServiceResponse<ConfSet>(
                    false,
                    ResponseStatus.BackendError,
                    "Unexpected error encountered while getting Default ConfGroup Latest ConfSet for ConfSetId: "
                    + confSetId.ToString());
            }
        }
        
        /// <summary>
        /// Unlike the other methods, this one does not start from a set: it queries all attributes
        /// flagged IsDefault whose TargetSoftware matches one of the given software names and whose
        /// profile Id is in the given profiles.
        /// </summary>
        public async Task<ServiceResponse<List<ConfAttribute>>> GetDefaultConfAttributesAsync(
            ICollection<TargetSoftware> targetSoftwares,
            ICollection<ConfigurationProfile> configurationProfiles)
        {
            try
            {
                // Both collections are enumerated here for the log message, so a null argument
                // throws at this point and is reported as BackendError.
                _logger.LogDebug(
                    "Running GetDefaultConfAttributesAsync"
                    + " with targetSoftwares: {TargetSoftwaresNames} and configuration profiles: {ConfigurationProfiles}.",
                    string.Join(",", targetSoftwares.Select(x => x.Name)),
                    string.Join(",", configurationProfiles
                        .Select(cp => cp.Id+":"+cp.Name).ToList()));
                // EF Core translates each Select(...).Contains into an IN filter on the name and
                // profile id lists. An empty collection matches no rows, giving Success with an
                // empty list.
                List<ConfAttribute> defaultConfAttrs = await _dbcontext.ConfAttributes
                    .Where(ca => ca.IsDefault
                        && targetSoftwares.Select(ts => ts.Name).Contains(ca.TargetSoftware)
                        && configurationProfiles.Select(cp => cp.Id).Contains(ca.ConfigurationProfile.Id))
                    .Include(ca => ca.ConfigurationProfile)
                    .ToListAsync();

                _logger.LogDebug(
                    "Exiting GetDefaultConfAttributesAsync successfully");
                return new ServiceResponse<List<ConfAttribute>>(
                    true,
                    ResponseStatus.Ok,
                    defaultConfAttrs);
            }
            catch (Exception ex)
            {
                // Failures are logged with the exception, and the response message adds the
                // targetSoftwares argument's ToString result.
                _logger.LogError(
                    ex,
                    "Error in GetDefaultConfAttributesAsync: {Message}",
                    ex.Message);
                _logger.LogDebug(ex.ToString());
                return new ServiceResponse<List<ConfAttribute>>(
                    false,
                    ResponseStatus.BackendError,
                    "Unexpected error encountered while retrieve default Configuration Attributes for targetSoftwares: "
                    + targetSoftwares?.ToString());
            }
        }
    }
}
