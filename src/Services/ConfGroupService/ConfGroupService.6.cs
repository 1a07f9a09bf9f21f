/*
 * Deletes, updates, creates and resets configuration groups through the shared `_dbcontext`,
 * logging some operations through `_logger` and returning `ServiceResponse` results instead of
 * throwing for expected failures. Update and creation paths call `IclCheck` first and treat a
 * successful check result as a detected incompatibility that aborts the request. Creation links
 * the new group to the ConfSet of the group named "DefaultConfGroup", saves it, and then runs
 * rule-definition and filter updates whose inputs were prepared before anything changed. Resets
 * clear a group's conf attributes when a set named "ResetConfSet" exists, and always flag the
 * group's hosts so their next connection triggers a config update.
 */
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Security.Claims;
using Cronos;
using Microsoft.EntityFrameworkCore;
using Amazon.SecurityToken;
using Amazon.SecurityToken.Model;
using Amazon.NetworkFirewall;
using Microsoft.AspNetCore.DataProtection;
using BrameRix.Services.RuleService;
using BrameRix.Services.FilterService;
using BrameRix.Services.HostService;
using BrameRix.Services.HostGroupService;
using BrameRix.Data;
using BrameRix.Models;
using BrameRix.Dtos;
using BrameRix.Dtos.ConfGroupDto;
using BrameRix.Dtos.RuleDtos;
using BrameRix.Dtos.FilterDtos;
using BrameRix.Dtos.HostDtos;
using BrameRix.Dtos.HostGroupDtos;
using BrameRix.Dtos.UserDtos;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Constants;
using BrameRix.Config;
using Microsoft.Extensions.Options;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Utils;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore.Query;

namespace BrameRix.Services.ConfGroupService;

public partial class ConfGroupService : IConfGroupService
{

    /// <summary>
    /// Looks the group up by ID and deletes it. The lookup sits outside the try block, so only
    /// failures from Remove or SaveChangesAsync become a 500 response.
    /// </summary>
    public async Task<ServiceResponse<bool>> DeleteConfGroup(long confGroupId)
    {
        _logger.LogInformation("Deleting ConfGroup with ID: {confGroupId}", confGroupId);
        var confGroup = await _dbcontext.ConfGroup
            .FirstOrDefaultAsync(confGroup => confGroup.Id == confGroupId);

        // A missing ID yields a not-found response and nothing is removed.
        if (confGroup is null)
            return ServiceResponseHandler.HandleNotFoundResponse<bool>("Die angegebene Konfigurationsgruppe wurde nicht gefunden.");

        try
        {
            _dbcontext.ConfGroup.Remove(confGroup);
            // Any exception thrown while saving is caught below, and its message is passed on as a
            // 500 response.
            await _dbcontext.SaveChangesAsync();

            return ServiceResponseHandler.HandleResponse(true, "Konfigurationsgruppe gelöscht.");
        }
        catch (Exception ex)
        {
            return ServiceResponseHandler.HandleInternalServerErrorResponse<bool>(ex.Message);
        }
    }

    /// <summary>
    /// IDs that match no row are ignored. For [1, 2, 99] where 99 does not exist, groups 1 and 2
    /// are deleted and the call reports success. All matched groups are removed with a single
    /// SaveChangesAsync.
    /// </summary>
    public async Task<ServiceResponse<bool>> DeleteBulkConfGroup(long[] confGroupIds)
    {
        _logger.LogInformation("Deleting ConfGroups with IDs: {confGroupIds}", confGroupIds);
        var confGroups = await _dbcontext.ConfGroup
            .Where(confGroup => confGroupIds.Contains(confGroup.Id))
            .ToListAsync();

        // Not-found is returned only when none of the IDs match, which includes an empty array.
        if (confGroups.Count == 0)
            return ServiceResponseHandler.HandleNotFoundResponse<bool>("Die angegebene Konfigurationsgruppe wurde nicht gefunden.");

        try
        {
            _dbcontext.ConfGroup.RemoveRange(confGroups);
            await _dbcontext.SaveChangesAsync();

            return ServiceResponseHandler.HandleResponse(true, "Konfigurationsgruppen gelöscht.");
        }
        catch (Exception ex)
        {
            return ServiceResponseHandler.HandleInternalServerErrorResponse<bool>(ex.Message);
        }
    }

    /// <summary>
    /// Changes the group's name, target softwares and, optionally, its conf attributes. Nothing is
    /// persisted unless every step succeeds, because SaveChangesAsync runs only after all helpers
    /// return success.
    /// </summary>
    public async Task<ServiceResponse<bool>> UpdateConfGroupSettings(long confGroupId, UpdateConfGroupSettingsInputDto input)
    {
        // Eager-loads the profiles, the target softwares with their compatible profiles, and the
        // ConfSet. The helper steps below read these navigations: SetRemainingV603ConfAttributes
        // uses the profiles and SetConfAttributes uses the ConfSet.
        var confGroup = await _dbcontext.ConfGroup
            .Include(confGroup => confGroup.ConfigrationProfiles)
            .Include(confGroup => confGroup.TargetSoftwares)
                .ThenInclude(targetSoftware => targetSoftware.CompatibleProfiles)
            .Include(confGroup => confGroup.ConfSet)
            .FirstOrDefaultAsync(confGroup => confGroup.Id == confGroupId);

        if (confGroup is null)
            return ServiceResponseHandler.HandleNotFoundResponse<bool>("Die angegebene Konfigurationsgruppe wurde nicht gefunden.");

        // The incompatibility check runs before anything is modified, so a conflict leaves the
        // tracked entity untouched.
        var conflictResponse = await IclCheck(confGroupId, input);
        if (conflictResponse.Success)
            return ServiceResponseHandler.HandleConflictResponse<bool>("Durch die Bearbeitung der Konfigurationsgruppe würden fremde Inkompatibilitäten angesprochen werden.");

        try
        {
            // Update name and targetsoftwares
            var attributesResponse = await SetConfGroupAttributes(confGroup, input);
            if (!attributesResponse.Success)
                return attributesResponse;

            // Eventually update default confAttributes
            if (input.ConfAttributes is not null)
            {
                // Skipped when ConfAttributes is null, so a settings update can change only the
                // name and target softwares.
                var confAttributesResponse = await SetConfAttributes(confGroup, input.ConfAttributes);
                if (!confAttributesResponse.Success)
                    return confAttributesResponse;
            }

            // A single save commits the name, target-software and attribute changes together.
            // Helper failures return before this line.
            await _dbcontext.SaveChangesAsync();

            return ServiceResponseHandler.HandleResponse(true);
        }
        catch (Exception ex)
        {
            // Concatenating a null InnerException adds nothing, so the message is the outer
            // message alone when there is no inner exception.
            return ServiceResponseHandler.HandleInternalServerErrorResponse<bool>(ex.Message + ex.InnerException);
        }
    }

    /// <summary>
    /// Creates a group together with a Suricata configuration profile, linked to the default
    /// group's ConfSet and to the named target softwares. It then regenerates rule definitions and
    /// filters for the new group.
    /// </summary>
    public async Task<ServiceResponse<bool>> CreateCross(CreateCrossInputDto input)
    {
        // Both update inputs are prepared before the group exists. A null input means that update
        // is skipped below.
        var ruleDefinitionsUpdateInput = await InitializeRuleDefinitionsUpdate();
        var filterUpdateInput = await InitializeFilterUpdate();

        // The check targets conf group ID 1 rather than a new ID, because the group being created
        // has no ID yet.
        var conflictResponse = await IclCheck(1, input);
        if (conflictResponse.Success)
            return ServiceResponseHandler.HandleConflictResponse<bool>("Die Konfigurationsgruppe kann wegen Zielanwendungs-Inkompatibilitäten im DefaultSet nicht erstellt werden.");

        // Create suricata configuration profile
        var profile = new ConfigurationProfile
        {
            Name = "suricata-" + input.TargetSoftware[0].Name,
            Created = DateTime.UtcNow,
            Filename = "suricata.yaml",
            Path = "",
            ConfEngine = "Suricata",
        };

        // Get DefaultConfSet for new ConfGroup
        var defaultConfSet = await _dbcontext.ConfGroup
            .Where(confGroup => confGroup.Name == "DefaultConfGroup")
            .Select(confGroup => confGroup.ConfSet)
            .FirstOrDefaultAsync();

        // Without a group named "DefaultConfGroup" there is no ConfSet to link, so creation stops
        // before anything is added.
        if (defaultConfSet is null)
            return ServiceResponseHandler.HandleNotFoundResponse<bool>("Erzeugung des Cross nicht möglich, DefaultConfigGroup nicht gefunden.");

        // Get all target software from db
        var targetSoftwareInputNames = input.TargetSoftware.Select(targetSoftware => targetSoftware.Name).ToList();
        // Matches by name only. Input names with no row in the database are dropped silently, so
        // the group may end up with fewer target softwares than requested.
        var targetSoftwares = await _dbcontext.TargetSoftware
            .Where(targetSoftware => targetSoftwareInputNames.Contains(targetSoftware.Name))
            .ToListAsync();

        // Create ConfGroup for DB
        var newConfGroup = new ConfGroup
        {
            Name = input.ConfGroupName,
            ConfigrationProfiles = [profile],
            ConfSet = defaultConfSet,
            TargetSoftwares = targetSoftwares,
        };

        _dbcontext.ConfGroup.Add(newConfGroup);
        // Validation runs after Add but before SaveChangesAsync, so an invalid group is not
        // written by this method.
        var validationResult = ConfGroupValidator.ValidateConfGroup(newConfGroup);
        if (!validationResult.Success)
            return ServiceResponseHandler.HandleInternalServerErrorResponse<bool>(validationResult.Message!);

        // Save changes to generate ids for attributes and profiles (needed for review update function)
        await _dbcontext.SaveChangesAsync();

        // These update steps run after the group has been saved. A failure here returns an error,
        // but the already saved group stays in place.
        if (ruleDefinitionsUpdateInput is not null)
        {
            var ruleDefinitionUpdate = await RunRuleDefinitionsUpdateGeneration(newConfGroup, ruleDefinitionsUpdateInput);
            if (!ruleDefinitionUpdate.Success)
                return ServiceResponseHandler.HandleInternalServerErrorResponse<bool>("Update der rule-definitions.list fehlgeschlagen.");
        }

        if (filterUpdateInput is not null)
        {
            var filterUpdate = await RunFilterUpdateGeneration(newConfGroup, filterUpdateInput);
            if (!filterUpdate.Success)
                return ServiceResponseHandler.HandleInternalServerErrorResponse<bool>("Update der fetch_var-Filter fehlgeschlagen.");
        }

        return ServiceResponseHandler.HandleResponse(true, "Cross mit zugehöriger Zielanwendung, Konfigurationsgruppe und Konfigurationsprofil erstellt.");
    }

    /// <summary>
    /// Same flow as CreateCross, except that no configuration profile is created. The group is
    /// inserted inside its own transaction, and the update steps are run without reference to the
    /// new group.
    /// </summary>
    public async Task<ServiceResponse<bool>> CreateUnauthenticCross(CreateUnauthenticCrossInputDto input)
    {
        var ruleDefinitionsUpdateInput = await InitializeRuleDefinitionsUpdate();
        var filterUpdateInput = await InitializeFilterUpdate();

        var conflictResponse = await IclCheck(1, input);
        if (conflictResponse.Success)
            return ServiceResponseHandler.HandleConflictResponse<bool>("Die Konfigurationsgruppe kann wegen Zielanwendungs-Inkompatibilitäten im DefaultSet nicht erstellt werden.");

        // The group is committed by this transaction before the rule and filter updates run. A
        // later update failure therefore does not undo the group.
        var response = await RunConfGroupCreateTransaction(input);
        if (!response.Success)
            return ServiceResponseHandler.HandleInternalServerErrorResponse<bool>(response.Message);

        // Uses RunRuleDefinitionsUpdate with only the prepared input, unlike CreateCross, which
        // passes the new group to the Generation variant.
        if (ruleDefinitionsUpdateInput is not null)
        {
            var ruleDefinitionUpdate = await RunRuleDefinitionsUpdate(ruleDefinitionsUpdateInput);
            if (!ruleDefinitionUpdate.Success)
                return ServiceResponseHandler.HandleInternalServerErrorResponse<bool>("Update der rule-definitions.list fehlgeschlagen.");
        }

        if (filterUpdateInput is not null)
        {
            var filterUpdate = await RunFilterUpdate(filterUpdateInput);
            if (!filterUpdate.Success)
                return ServiceResponseHandler.HandleInternalServerErrorResponse<bool>("Update der fetch_var-Filter fehlgeschlagen.");
        }

        return ServiceResponseHandler.HandleResponse(true, "Konfigurationsgruppe erstellt.");
    }

    // NOTE Lost reverts (profile changes ...) are also resetted when resetting confset
    public async Task ResetConfSetById(long confGroupId)
    {
        // The group is loaded with its ConfSet and Hosts. The `!` below assumes the ID exists: an
        // unknown ID causes a NullReferenceException instead of a response.
        _logger.LogInformation("Resetting ConfSet for ConfGroup with ID: {confGroupId}", confGroupId);
        var confGroup = await _dbcontext.ConfGroup
            .Include(confGroup => confGroup.ConfSet)
            .Include(confGroup => confGroup.Hosts)
            .FirstOrDefaultAsync(confGroup => confGroup.Id == confGroupId);

        var actualConfSet = confGroup!.ConfSet;
        var resetConfSet = await _dbcontext.ConfSet
            .Include(confSet => confSet.ConfAttributes)
            .Where(confSet => confSet.Name == "ResetConfSet")
            .FirstOrDefaultAsync();

        // If no "ResetConfSet" exists, the attributes and Revert are left as they are, but the
        // hosts are still flagged below.
        if (resetConfSet is not null)
        {
            _dbcontext.Attach(resetConfSet);
            // Every attribute of the group's current set is marked for deletion, and Revert is
            // cleared, so the set is left empty.
            _dbcontext.ConfAttribute.RemoveRange(actualConfSet.ConfAttributes);
            actualConfSet.Revert = "";
            resetConfSet.ConfAttributes = null!; // NOTE Avoid deductive removing of Conf Attribute
        }

        // NOTE Set update flag -> next time host connects, update will be triggered even if there are no rule/filter changes
        confGroup.Hosts.ToList().ForEach(host =>
        {
            // Each host is attached and its NeedsConfigUpdate property is explicitly marked
            // modified, so the save writes the flag.
            _dbcontext.Attach(host);
            host.NeedsConfigUpdate = true;
            _dbcontext.Entry(host).Property(x => x.NeedsConfigUpdate).IsModified = true;
        });

        // Synchronous save, which persists the attribute removals, the cleared Revert and all host
        // flags in one call.
        _dbcontext.SaveChanges();
    }

    // NOTE Lost reverts (profile changes ...) are also resetted when resetting confset
    public async Task ResetConfSetByTargetSoftwareId(long targetSoftwareId)
    {
        _logger.LogInformation("Resetting ConfSet for ConfGroup with targetSoftware ID: {targetSoftwareId}", targetSoftwareId);
        // Loads the target software's group, that group's ConfSet and its hosts in one query, then
        // applies the same reset as ResetConfSetById.
        var targetSoftware = await _dbcontext.TargetSoftware
            .Include(targetSoftware => targetSoftware.ConfGroup)
            .ThenInclude(confGroup => confGroup!.ConfSet)
            .Include(targetSoftware => targetSoftware.ConfGroup!.Hosts)
            .FirstOrDefaultAsync(targetSoftware => targetSoftware.Id == targetSoftwareId);

        // Unlike ResetConfSetById, a missing target software or one without a group ends the call
        // quietly, without saving anything.
        if (targetSoftware is null)
            return;

        if (targetSoftware.ConfGroup is null)
            return;

        var confGroup = targetSoftware.ConfGroup;
        var actualConfSet = confGroup.ConfSet;
        var resetConfSet = await _dbcontext.ConfSet
            .Include(confSet => confSet.ConfAttributes)
            .Where(confSet => confSet.Name == "ResetConfSet")
            .FirstOrDefaultAsync();

        // Same reset steps as ResetConfSetById, applied to the group found through the target
        // software.
        if (resetConfSet is not null)
        {
            _dbcontext.Attach(resetConfSet);
            _dbcontext.ConfAttribute.RemoveRange(actualConfSet.ConfAttributes);
            actualConfSet.Revert = "";
            resetConfSet.ConfAttributes = null!; // NOTE Avoid deductive removing of Conf Attribute
        }

        // NOTE Set update flag -> next time host connects, update will be triggered even if there are no rule/filter changes
        confGroup.Hosts.ToList().ForEach(host =>
        {
            // The host flagging matches ResetConfSetById: attach, set the flag, and force the
            // property to count as modified.
            _dbcontext.Attach(host);
            host.NeedsConfigUpdate = true;
            _dbcontext.Entry(host).Property(x => x.NeedsConfigUpdate).IsModified = true;
        });

        _dbcontext.SaveChanges();
    }

    /// <summary>
    /// Validates TargetSoftware inputs against the TI-Profile
    /// </summary>
    public async Task<ServiceResponse<bool>> IclCheck(long confGroupId, TargetSoftwareInputDto input)
    {
        // Wraps the single target software in a one-element list. Every other settings field keeps
        // its default, so only that target software is checked.
        return await IclCheck(confGroupId, new UpdateConfGroupSettingsInputDto
        {
            TargetSoftware = new List<TargetSoftwareInputDto>
            {
                input
            }
        });
    }

    /// <summary>
    /// Validates ConfGroup inputs before creating a Cross against the TI-Profile
    /// </summary>
    public async Task<ServiceResponse<bool>> ToCrossIclCheck(long confGroupId, CreateCrossInputDto input)
    {
        // Checks only the target-software list of the cross input, ignoring the group name.
        return await TargetSoftwareIclCheck(confGroupId, input.TargetSoftware, false);
    }

    /// <summary>
    /// Validates ConfGroup inputs before creating a unauthentic Cross against the TI-Profile
    /// </summary>
    public async Task<ServiceResponse<bool>> ToUnauthenticCrossIclCheck(long confGroupId, UpdateConfGroupSettingsInputDto input)
    {
        // Passes through to the settings-based overload without any changes.
        return await IclCheck(confGroupId, input);
    }

    /// <summary>
    /// Only changes tracked entities: the new name is set before the target softwares are added. If
    /// that step fails, the name is still modified in memory, but the caller returns before saving.
    /// </summary>
    private async Task<ServiceResponse<bool>> SetConfGroupAttributes(ConfGroup confGroup, UpdateConfGroupSettingsInputDto input)
    {
        confGroup.Name = input.Name;
        var targetSoftwareResponse = await AddTargetSoftwaresToConfGroup(confGroup, input.TargetSoftware);
        if (!targetSoftwareResponse.Success)
            return targetSoftwareResponse;

        return new ServiceResponse<bool>(null, true, null);
    }

    /// <summary>
    /// Similar to UpdateConfAttributes while reverting changes that would lead to questionable states in jumbo BrameRixCluster
    /// </summary>
    /// <returns>Task<ServiceResponse<bool>> if the DefaultSet is set properly</returns>
    private async Task<ServiceResponse<bool>> SetConfAttributes(ConfGroup confGroup, Dictionary<string, string> input)
    {
        // For the default set, the input is validated and missing milestone values are filled in
        // first. Every set then has its attributes updated in place, added as sub-attributes, or
        // created, depending on what already exists.
        var confSet = confGroup.ConfSet;
        var attributes = confSet.ConfAttributes;
        // If default conf, enable validation
        if (confSet.Default == true)
        {
            // The validated dictionary replaces the caller's input for all later steps.
            var validatedAttributes = await ValidateConfAttributes(input);
            if (!validatedAttributes.Success)
                return ServiceResponseHandler.HandleConflictResponse<bool>(validatedAttributes.Message!);

            input = validatedAttributes.Data;

            // If user-inputted ConfAttributes fall out of milestone validation
            // NOTE Only on DefaultConfSet -> Do not limit customizability for other admins / orgas
            var milestoneUpdate = await SetRemainingV603ConfAttributes(confGroup, input);
            if (!milestoneUpdate.Success)
                return ServiceResponseHandler.HandleConflictResponse<bool>(milestoneUpdate.Message!);
        }

        // Converts the dictionary into entries carrying key, value, valueType and compositeId,
        // which drive the three-way decision in the loop.
        var dtoUpdate = await DtoToAttributeUpdate(input);
        if (!dtoUpdate.Success)
            return ServiceResponseHandler.HandleConflictResponse<bool>(dtoUpdate.Message!);

        var attributeUpdate = dtoUpdate.Data;

        // The first failing entry returns a conflict at once. Earlier entries may already be
        // changed in the tracked context, but the caller returns before SaveChangesAsync.
        foreach (var attr in attributeUpdate)
        {
            // Try to find existing ConfAttribute
            var targetAttribute = attributes.Find(attr.key, attr.valueType, attr.compositeId);

            // If key + valueType + compositeId are the same -> Update value
            if (targetAttribute is not null)
            {
                // An exact match on key, valueType and compositeId updates the existing attribute
                // rather than adding a second one.
                var update = await UpdateConfAttributes(targetAttribute, attr.value, attr.key);
                if (!update.Success)
                    return ServiceResponseHandler.HandleConflictResponse<bool>(update.Message!);

                continue;
            }

            // If key is the same but compositeId is different -> Create new sub attribute
            if (attributes.Any(confAttr => confAttr.Key == attr.key) && attr.compositeId is not null)
            {
                // A known key combined with a new compositeId becomes an additional sub-attribute
                // of that key. A null compositeId skips this branch and falls through to plain
                // creation.
                var newSubAttribute = await ConfGroupMapper.AddConfSubAttribute(
                    _dbcontext,
                    confGroup.Id,
                    attr.key,
                    attr.value,
                    attr.valueType,
                    (long)attr.compositeId
                );
                if (!newSubAttribute.Success)
                    return ServiceResponseHandler.HandleConflictResponse<bool>(newSubAttribute.Message!);
                
                // The value returned by the mapper is written back into the dictionary. The loop
                // works on the already converted list, so this write does not change which entries
                // are processed.
                input[attr.key] = newSubAttribute.Data.Value;

                continue;
            }

            // If ConfAttribute can't be found, create a new one
            var newAttribute = await ConfGroupMapper.AddConfAttribute(
                _dbcontext,
                confGroup.Id,
                attr.key,
                attr.value,
                attr.valueType
            );

            // Reached only when no attribute has this key, or when the key exists but compositeId
            // is null.
            if (!newAttribute.Success)
                return ServiceResponseHandler.HandleConflictResponse<bool>(newAttribute.Message!);
        }

        return new ServiceResponse<bool>(null, true, null);
    }

    /// <summary>
    /// Sorts the values before joining them, so the result does not depend on input order: ["b",
    /// "a"] becomes "a,b". The sort uses the default string comparer.
    /// </summary>
    private static string ToTagString(IEnumerable<string> values)
        => string.Join(",", values.OrderBy(x => x));

    private async Task<ServiceResponse<bool>> RunConfGroupCreateTransaction(CreateUnauthenticCrossInputDto input)
    {
        // With `await using`, an early return before CommitAsync disposes the transaction
        // uncommitted, which rolls the insert back.
        await using var tx = await _dbcontext.Database.BeginTransactionAsync();
        try
        {
            // Get DefaultConfSet for new ConfGroup
            var defaultConfSet = await _dbcontext.ConfGroup
                .Where(confGroup => confGroup.Name == "DefaultConfGroup")
                .Select(confGroup => confGroup.ConfSet)
                .FirstOrDefaultAsync();

            // This return and the validation failure below both happen before commit, so no group
            // is written.
            if (defaultConfSet is null)
                return ServiceResponseHandler.HandleNotFoundResponse<bool>("Erzeugung des Cross nicht möglich, DefaultConfigGroup nicht gefunden.");

            // Get all target software from db
            var targetSoftwareInputNames = input.TargetSoftware.Select(targetSoftware => targetSoftware.Name).ToList();
            var targetSoftwares = await _dbcontext.TargetSoftware
                .Where(targetSoftware => targetSoftwareInputNames.Contains(targetSoftware.Name))
                .ToListAsync();

            // Create ConfGroup for DB
            var newConfGroup = new ConfGroup
            {
                Name = input.ConfGroupName,
                ConfSet = defaultConfSet,
                TargetSoftwares = targetSoftwares,
            };

            _dbcontext.ConfGroup.Add(newConfGroup);
            var result = ConfGroupValidator.ValidateConfGroup(newConfGroup);
            if (!result.Success)
                return ServiceResponseHandler.HandleInternalServerErrorResponse<bool>(result.Message!);

            await _dbcontext.SaveChangesAsync();
            // The commit happens only after validation and the save have both succeeded.
            await tx.CommitAsync();

            return ServiceResponseHandler.HandleResponse(true);
        }
        catch (Exception ex)
        {
            // Exceptions from the query, the save or the commit undo the transaction, and the
            // message is returned as a 500 response.
            await tx.RollbackAsync();

            return ServiceResponseHandler.HandleInternalServerErrorResponse<bool>(ex.Message);
        }
    }

    /// <summary>
    /// Sets remaining TI-Profil milestone parameters not explicitly given by user
    /// </summary>
    /// <returns>Task<ServiceResponse<bool>> if the confAttributes are set properly</returns>
    private async Task<ServiceResponse<bool>> SetRemainingV603ConfAttributes(ConfGroup confGroup, Dictionary<string, string> input)
    {
        // Only the first configuration profile is used, and the existing attributes are read from
        // that profile's ConfSet. A group with no profiles gets not-found, which SetConfAttributes
        // turns into a conflict.
        var profile = confGroup.ConfigrationProfiles.FirstOrDefault();
        if (profile is null)
            return ServiceResponseHandler.HandleNotFoundResponse<bool>("Keine Konfigurationsprofile gefunden.");

        // Iterate all v603 attributes
        // Missing attributes should be added to input collection
        foreach (var (key, ti_tag, legacy_tag, _) in MilestoneAttributes.RequiredAttributes)
        {
            // A required key already stored in the profile's set is left alone and not added to
            // the input.
            var confAttribute = profile.ConfSet.ConfAttributes.FirstOrDefault(confAttr => confAttr.Key == key);

            if (confAttribute is not null)
                continue;

            // Determine which value to set
            var attributeValue = ti_tag is not null
                ? ti_tag
                : legacy_tag;

            // If a required attribute has neither a ti_tag nor a legacy_tag value, nothing is
            // added for it.
            if (attributeValue is null)
                continue;

            // TryAdd keeps any value the user already gave. For example, a missing key with ti_tag
            // null and legacy_tag "x" gets "x" only when the input lacks that key.
            input.TryAdd(key, attributeValue);
        }

        // Always succeeds once a profile exists, whether or not any values were added.
        return ServiceResponseHandler.HandleResponse(true);
    }
}
