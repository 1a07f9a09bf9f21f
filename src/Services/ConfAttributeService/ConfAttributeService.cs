/*
 * Reads and creates configuration attribute rows through an Entity Framework Core context, and
 * wraps every outcome in a ServiceResponse that carries a success flag, a ResponseStatus and an
 * optional message or payload. Default attributes, marked by IsDefault, belong to a configuration
 * profile and act as templates: the read methods return them, and CreateConfAttributeAsync copies
 * one into a non-default attribute tied to a ConfSet. Each method catches any exception, logs it
 * and returns BackendError instead of throwing. The service keeps no state of its own beyond the
 * injected context, so anything added but not saved stays pending in that context. The same file
 * also adds a scenario enum to the partial ConfGroupService class.
 */
using BrameRix.Data;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace BrameRix.Services.ConfGroupService
{
    public partial class ConfGroupService : IConfGroupService
    {
        /// <summary>
        /// The values are set explicitly from 1 to 7, so the enum's default value 0 matches none of
        /// the named scenarios.
        /// </summary>
        public enum ConfigurationProfileConsistencyScenario
        {
            SingleConfGroupInCluster = 1, MultipleConfGroupsInClusterWithSameProfilesInTheHistoricalConfSet = 2,
            MultipleConfGroupsInClusterWithExtraProfilesInTheHistoricalConfSet = 3,
            MultipleConfGroupsInClusterWithMissingProfilesInTheHistoricalConfSet = 4,
            MultipleConfGroupsInClusterWithBothMissingAndExtraProfilesInTheHistoricalConfSet = 5,
            MultipleConfGroupsWithIncompatibleProfilesWithTheHistoricalConfSet = 6, DataIntegrityError = 7
        }
    }
}

namespace BrameRix.Services.ConfAttributeService
{
    public class ConfAttributeService : IConfAttributeService
    {
        /// <summary>
        /// Entities added through CreateConfAttributeAsync with saveChangesToDb false stay pending
        /// in this context until something calls SaveChangesAsync on the same instance.
        /// </summary>
        private readonly BrameRixContext _dbcontext;
        private readonly ILogger<ConfAttributeService> _logger;

        public ConfAttributeService(BrameRixContext dbcontext, ILogger<ConfAttributeService> logger)
        {
            _dbcontext = dbcontext;
            _logger = logger;
        }

        /// <summary>
        /// Loads one attribute with its ConfigurationProfile included; a missing id returns the
        /// flag true with status NotFound, so callers have to check the status as well as the flag.
        /// </summary>
        public async Task<ServiceResponse<ConfAttribute>> GetConfAttributeAsync(long id)
        {
            try
            {
                _logger.LogDebug("running GetConfAttributeAsync with Id: {Id}", id);

                var foundConfAttribute = await _dbcontext.ConfAttributes.Where(ca => ca.Id == id)
                    .Include(ca => ca.ConfigurationProfile).FirstOrDefaultAsync();

                if (foundConfAttribute is null)
                {
                    _logger.LogWarning("Config Attribute with Id: {Id} was not found.", id);
                    return new ServiceResponse<ConfAttribute>(true, ResponseStatus.NotFound,
                        $"Config Attribute with Id: {id} was not found.");
                }

                _logger.LogDebug("Exiting GetConfAttributeAsync successfully.");

                return new ServiceResponse<ConfAttribute>(true, ResponseStatus.Ok, foundConfAttribute);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in GetConfAttributeAsync: {Message}", e.Message);
                // The full exception text, stack trace included, goes to the debug log, while the
                // error entry above carries only the message.
                _logger.LogDebug(e.ToString());
                return new ServiceResponse<ConfAttribute>(false, ResponseStatus.BackendError, "Unexpected error encountered while retrieving config attribute.");
            }
        }

        /// <summary>
        /// Filters only by the profile ids taken from targetSoftwareSettings; the targetSoftwares
        /// names appear only in the log messages.
        /// </summary>
        public async Task<ServiceResponse<List<ConfAttribute>>> GetDefaultSettingsAsync(
            ICollection<TargetSoftwareInputDto> targetSoftwares, ICollection<TargetSoftwareSettings> targetSoftwareSettings)
        {
            try
            {
                // A setting whose configurationProfile is null makes this Name access throw, and
                // the catch block turns that into BackendError.
                _logger.LogDebug(
                    "running GetDefaultSettingsAsync with targetSoftwares: {TargetSoftwaresNames} and target targetSoftwareSettings: {TargetSoftwareSettings}",
                    string.Join(",", targetSoftwares.Select(x => x.Name)),
                    string.Join(",", targetSoftwareSettings.Select(x => x.configurationProfile.Name)));

                // The local id list becomes an SQL IN filter, so settings with profiles 3, 5 and 5
                // return the default attributes of profiles 3 and 5 once each, and an empty list
                // yields an empty Ok result; AsNoTracking means the returned entities are detached
                // from the context.
                var defaultConfAttributes = await _dbcontext.ConfigurationProfiles.AsNoTracking()
                    .Where(cp => targetSoftwareSettings.Select(tss => tss.configurationProfile.Id).Contains(cp.Id)).Include(cp => cp.ConfAttributes)
                    .ThenInclude(ca => ca.ConfigurationProfile)
                    .SelectMany(cp => cp.ConfAttributes).Where(ca => ca.IsDefault)
                    .ToListAsync();

                _logger.LogDebug(
                    "{DefaultConfingAttributesCount} default config attributes where found for targetSoftwares: {TargetSoftwaresNames}",
                    defaultConfAttributes.Count, string.Join(",", targetSoftwares.Select(x => x.Name)));

                _logger.LogDebug("Exiting GetDefaultSettingsAsync successfully.");

                return new ServiceResponse<List<ConfAttribute>>(true, ResponseStatus.Ok, defaultConfAttributes);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in GetDefaultSettingsAsync: {Message}", e.Message);
                _logger.LogDebug(e.ToString());
                return new ServiceResponse<List<ConfAttribute>>(false, ResponseStatus.BackendError,
                    "Unexpected error encountered while retrieving default settings.");
            }
        }

        /// <summary>
        /// Creates a new pseudo copy of the default ConfAttribute entry of a ConfigurationProfile,
        /// assigns the supplied value and uses the supplied confset to add it to the ConfAttribute table
        /// Will create the record and use it. Does not search for duplicates. Does not validate against sanity checks
        /// </summary>
        /// <param name="key">key of the attribute needing new value</param>
        /// <param name="value">new value of the attribute</param>
        /// <param name="configurationProfileId">id of the configuration profile holding the default attribute</param>
        /// <param name="confSet">confset the attribute belongs to</param>
        /// <param name="saveChangesToDb">If you are going to save at a different time, then set this to false</param>
        /// <returns>returns the freshly created Conf Attribute entry</returns>
        public async Task<ServiceResponse<ConfAttribute>> CreateConfAttributeAsync(string key, string value,
            long configurationProfileId, ConfSet confSet, bool saveChangesToDb = true)
        {
            try
            {
                // The value is shortened for the log, so a 25-character value shows its first 20
                // characters plus "..."; a null value throws here and ends as BackendError.
                _logger.LogDebug("running CreateConfAttributeAsync with key: {Key} ,value: {Value} ,confSet Id: {ConfSetId}",
                    key, value.Length > 20 ? value.Substring(0, 20) + "..." : value, confSet.Id);

                // Looks up the template by profile id, key and IsDefault; if several rows match,
                // whichever the database returns first is used.
                var defaultConfAttributeEntry = await _dbcontext.ConfAttributes.Where(attr =>
                        attr.ConfigurationProfile.Id == configurationProfileId && attr.Key == key && attr.IsDefault)
                    .Include(ca => ca.ConfigurationProfile).FirstOrDefaultAsync();

                // Without a template nothing is added to the context and the caller gets the flag
                // false with BadRequest.
                if (defaultConfAttributeEntry is null)
                {
                    _logger.LogError("No default ConfAttribute found for Key: {Key}", key);
                    return new ServiceResponse<ConfAttribute>(false, ResponseStatus.BadRequest,
                        $"No default ConfAttribute found for Key: {key}");
                }

                // Copies the template's section, ordering, display and type fields, takes the
                // supplied value and confSet, and sets IsDefault to false so the new row is never
                // picked up as a template by the default lookups in this service; Id is left
                // unset.
                var newConfAttribute = new ConfAttribute
                {
                    TargetSoftware = defaultConfAttributeEntry.TargetSoftware,
                    ConfigurationSection = defaultConfAttributeEntry.ConfigurationSection,
                    ConfigurationSectionOrder = defaultConfAttributeEntry.ConfigurationSectionOrder,
                    ConfigurationSubSection = defaultConfAttributeEntry.ConfigurationSubSection,
                    ConfigurationSubSectionOrder = defaultConfAttributeEntry.ConfigurationSubSectionOrder,
                    DisplayName = defaultConfAttributeEntry.DisplayName,
                    DisplayOptions = defaultConfAttributeEntry.DisplayOptions, Type = defaultConfAttributeEntry.Type,
                    Key = defaultConfAttributeEntry.Key, Value = value, Order = defaultConfAttributeEntry.Order,
                    IsDefault = false, IsTemplate = defaultConfAttributeEntry.IsTemplate, ConfSet = confSet,
                    ConfigurationProfile = defaultConfAttributeEntry.ConfigurationProfile
                };

                // Math.Min keeps Substring inside the string, and the third placeholder adds "..."
                // only when the value is longer than 20 characters.
                _logger.LogDebug("Adding new config attribute with Key: {Key} and Value: {Value}{Etc}",
                    newConfAttribute.Key, newConfAttribute.Value.Substring(0, Math.Min(20, newConfAttribute.Value.Length)),
                    newConfAttribute.Value.Length > 20 ? "..." : "");
                // AddAsync only starts tracking the entity in the Added state; the insert runs
                // when SaveChangesAsync is called.
                await _dbcontext.ConfAttributes.AddAsync(newConfAttribute);
                // Passing false lets a caller create several attributes and save them together in
                // a single SaveChangesAsync call.
                if (saveChangesToDb)
                {
                    _logger.LogDebug("Saving changes to the database.");
                    await _dbcontext.SaveChangesAsync();
                }
                else
                {
                    _logger.LogDebug("Changes not saved to the database, saveChangesToDb is false.");
                }

                _logger.LogDebug("Exiting CreateConfAttributeAsync successfully.");
                // The returned entity is the same instance the context tracks, so its
                // database-generated values become visible only after a save.
                return new ServiceResponse<ConfAttribute>(true, ResponseStatus.Ok, "Config attribute was created.",
                    newConfAttribute);
            }
            catch (Exception e)
            {
                // A failure inside SaveChangesAsync also ends here, and the entity added above
                // then stays in the Added state in the context.
                _logger.LogError(e, "Error in CreateConfAttributeAsync: {Msg}", e.Message);
                _logger.LogDebug(e.ToString());
                return new ServiceResponse<ConfAttribute>(false, ResponseStatus.BackendError,
                    "Unexpected error encountered while creating new attribute.");
            }
        }

        /// <summary>
        /// Returns only the IsDefault attributes of one profile, checking first that the profile
        /// exists.
        /// </summary>
        public async Task<ServiceResponse<List<ConfAttribute>>> GetDefaultConfAttributesForConfigurationProfileAsync(
            long configurationProfileId)
        {
            try
            {
                _logger.LogDebug(
                    "Running GetConfAttributesForConfigurationProfileAsync with configurationProfileId: {ConfigurationProfileId}",
                    configurationProfileId);
                
                // This separate existence check is what lets a missing profile give NotFound,
                // while an existing profile with no defaults gives Ok with an empty list.
                var foundConfigurationProfile =
                    await _dbcontext.ConfigurationProfiles.FirstOrDefaultAsync(cp => cp.Id == configurationProfileId);

                if (foundConfigurationProfile is null)
                {
                    _logger.LogWarning("Configuration Profile with Id: {ConfigurationProfileId} was not found.",
                        configurationProfileId);
                    return new ServiceResponse<List<ConfAttribute>>(true, ResponseStatus.NotFound,
                        $"Configuration Profile with Id: {configurationProfileId} was not found.");
                }

                // Unlike GetDefaultSettingsAsync, this query tracks its results, so edits to the
                // returned attributes are saved by the next SaveChangesAsync on this context.
                var confAttributesForConfigurationProfile = await _dbcontext.ConfAttributes
                    .Where(ca => ca.ConfigurationProfile.Id == configurationProfileId).Where(ca => ca.IsDefault)
                    .Include(ca => ca.ConfigurationProfile).ToListAsync();

                _logger.LogDebug("Found {Count} configuration attributes for configuration profile {ConfigurationProfileId}",
                    confAttributesForConfigurationProfile.Count, configurationProfileId);

                _logger.LogDebug("Exiting GetConfAttributesForConfigurationProfileAsync successfully.");

                return new ServiceResponse<List<ConfAttribute>>(true, ResponseStatus.Ok,
                    confAttributesForConfigurationProfile);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in GetConfAttributesForConfigurationProfileAsync: {Message}", e.Message);
                _logger.LogDebug(e.ToString());
                // The flag false with BackendError separates this failure from the NotFound case
                // above, which reports the flag true.
                return new ServiceResponse<List<ConfAttribute>>(false, ResponseStatus.BackendError,
                    "Unexpected error encountered while retrieving configuration attributes for configuration profile.");
            }
        }
    }
}
