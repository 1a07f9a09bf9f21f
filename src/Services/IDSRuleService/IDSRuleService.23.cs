/*
 * Applies edits to stored intrusion-detection rules in three ordered stages: UpdateRules changes
 * the selected rules' category and option attributes, the engine's rule file is rewritten, and a
 * history row is written for each rule marked Updated. Rules are selected either by the IDs in an
 * input list or by a management search, which requires a category. The first stage that returns an
 * error stops the later ones. The update callback fills a shared list of changes, and that list is
 * read only after the file is saved.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using Cronos;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Serialization;
using BrameRix.Configuration;
using BrameRix.Data.DataSeeding;
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Infrastructure;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Infrastructure.ResponseHandler.ServiceError;
using BrameRix.IRepository;
using BrameRix.Models;
using BrameRix.Services;
using CsvHelper;
using CsvHelper.Configuration;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;

namespace BrameRix.Services.IDSRuleService;

public partial class IDSRuleService(
    ILogger<IDSRuleService> logger,
    IOptions<ConfigManager.IDSAppSetting> idsAppOptions,
    IRepositoryWrapper repositoryWrapper,
    IMySqlRepository mySqlRepository,
    UserManager<ApplicationUser> userManager,
    IHttpContextAccessor httpContextAccessor,
    IWebHostEnvironment environment,
    IConfiguration configuration,
    IIDSCategoryService categoryService,
    IHttpClientFactory httpClientFactory,
    IEnumerable<ISuricataService> suricataServices,
    IPaginationService paginationService,
    IWebEndpointsServer webEndpointsServer,
    IIDSLabelsService idsLabelsService,
    IWebSocketManager webSocketManager,
    ICSVService<IDSRule, ServiceResponse<bool>> csvService,
    IIDSHelperService iDSHelperService,
    IMemoryCache memoryCache
) : IIDSRuleService
{
    #region CommonMethods
    /// <summary>
    /// Adds a fixed service prefix to log text, so "done" becomes "IDSRulesService: Write to IDS
    /// rule files: done".
    /// </summary>
    private static class LogMessage
    {
        public static Func<string, string> WriteToIDSRulesFiles =
            msg => $"IDSRulesService: Write to IDS rule files: {msg}";
    }

    #endregion

    #region ApplyCustomIDSRules

    /// <summary>
    /// Passes no category, so only attributes change; an empty list switches to search-wide mode,
    /// which needs a category, so it always ends in BadRequest.
    /// </summary>
    public async Task<ServiceResponse<bool>> ApplyCustomIDSRules(string changedBy,
        List<IDSRuleInputDto> rules)
    {
        var serviceResponse =
            await UpdateCategoryIDSRules(null!, changedBy, false, null!, rules);
        return serviceResponse;
    }


    #endregion


    #region UpdateCategoryIDSRules

    /// <summary>
    /// Content is set to true only after the update, the file rebuild and the history writes have
    /// all succeeded.
    /// </summary>
    public async Task<ServiceResponse<bool>> UpdateCategoryIDSRules(
        Category category = null!,
        string changedBy = SystemConstants.System,
        bool applyActionOnAllSearchResults = false,
        GetIDSRulesInputDto searchParameters = null!,
        ICollection<IDSRuleInputDto> rules = null!)
    {
        var serviceResponse = new ServiceResponse<bool>();
        try
        {
            IQueryable<IDSRule> filteredIDSRules;
            var rulesChanges = new List<RuleChange>();
            // A null list keeps the caller's flag because null == 0 is false, while an empty list
            // forces search-wide mode.
            applyActionOnAllSearchResults = rules?.Count == 0 || applyActionOnAllSearchResults;
            // In search-wide mode the list is null or empty, so without a category no rule would
            // change; the request is rejected before any query runs.
            if (applyActionOnAllSearchResults && category == null)
            {
                // return serviceResponse with error
                serviceResponse.Error = new ServiceError(ServiceErrorCode.BadRequest);
                return serviceResponse;
            }

            if (applyActionOnAllSearchResults)
            {
                var response = await GetFilteredRules(searchParameters!, GetIDSRulesContext.Management);
                if (response.Error != null!)
                {
                    serviceResponse.Error = response.Error;
                    return serviceResponse;
                }

                filteredIDSRules = response.Content;
            }
            else
            {
                // Set the context of the query to "tracking" meaning a local memory copy of fetched rules.
                filteredIDSRules = repositoryWrapper.IDSRuleRepository.FindByCondition(
                    r => rules.Select(rule => rule.ID).Contains(r.ID),
                    trackChanges: true);
            }

            // Update the selected IDS rules with the new category and attributes.
            var updateResult = await UpdateRules(filteredIDSRules, (updateAllSpecifiedRecordsProperties) =>
            {
                // Runs once per selected rule; a given category is applied even when the rule has
                // no matching input entry.
                foreach (var rule in updateAllSpecifiedRecordsProperties)
                {
                    rule.Category = category ?? rule.Category;
                    var modifiedRule = (rules?.FirstOrDefault(r => r.ID == rule.ID)) ?? null!;
                    // Rules without an input entry keep only the category change and add nothing
                    // to rulesChanges, so they get no history row.
                    if (modifiedRule == null!)
                    {
                        continue;
                    }

                    // A working copy of the stored attributes, keyed by name, from which the
                    // options string is rebuilt; ToDictionary throws if two stored attributes
                    // share a name.
                    var ruleAttributes = (rule.RuleAttributes ?? []).ToDictionary(attr => attr.Name, attr => attr.Value);
                    var changedAttributes = new List<RuleAttributeInput>();
                    var changedAttributeNames = new HashSet<string>();
                    var modifiedAttributes = modifiedRule.RuleAttributes ?? [];
                    var categoryAttributes = SystemConstants.CategoryAttributes;
                    foreach (var modifiedRuleAttribute in modifiedAttributes)
                    {
                        // Input attributes that the rule does not already store are dropped, so
                        // non-category options can be changed but never added.
                        if (!ruleAttributes.TryGetValue(modifiedRuleAttribute.Name, out var currentValue))
                        {
                            continue;
                        }

                        // The value is written before the equality check, so unchanged values stay
                        // in the string but are left out of the history comment.
                        ruleAttributes[modifiedRuleAttribute.Name] = modifiedRuleAttribute.Value;
                        if (currentValue == modifiedRuleAttribute.Value)
                        {
                            continue;
                        }

                        changedAttributes.Add(new RuleAttributeInput(modifiedRuleAttribute.Name, modifiedRuleAttribute.Value));
                        changedAttributeNames.Add(modifiedRuleAttribute.Name);
                    }

                    // Joins the input's category attributes as name:value pairs in input order,
                    // whether or not the rule stored them; with neither key present the result is
                    // empty and stored category values stay as they were.
                    var newCategoryAttributes = string.Join(' ',
                        modifiedAttributes.Where(attr => attr.Name == categoryAttributes.FirstShortKeyName ||
                                                         attr.Name == categoryAttributes.SecondShortKeyName)
                            .Select(attr => $"{attr.Name}:{attr.Value}"));
                    if (!string.IsNullOrEmpty(newCategoryAttributes))
                    {
                        foreach (var attr in rule.RuleAttributes!)
                        {
                            if (attr.Name == categoryAttributes.FirstShortKeyName ||
                                attr.Name == categoryAttributes.SecondShortKeyName)
                            {
                                attr.Value = modifiedAttributes.FirstOrDefault(modAttr => modAttr.Name == attr.Name)?
                                    .Value ?? attr.Value;
                            }
                        }
                    }

                    // Rebuilds the other options without the two category keys, which are placed
                    // separately below; an empty value is left out, so clearing a value removes
                    // that option.
                    var updatedOptionsString = string.Join(' ',
                        ruleAttributes
                            .Where(attr => attr.Key != categoryAttributes.FirstShortKeyName)
                            .Where(attr => attr.Key != categoryAttributes.SecondShortKeyName)
                            .Where(attr => !string.IsNullOrEmpty(attr.Value))
                            .Select(attr => $"{attr.Key}:{attr.Value}"));
                    // Keeps the category pairs where they were: if the old string contains the
                    // first key name anywhere, they go first, otherwise last, and Trim then
                    // removes the extra space when either part is empty.
                    if (rule.OptionsString!.Contains(categoryAttributes.FirstShortKeyName))
                    {
                        updatedOptionsString = $"{newCategoryAttributes} {updatedOptionsString}";
                    }
                    else
                    {
                        updatedOptionsString = $"{updatedOptionsString} {newCategoryAttributes}";
                    }

                    updatedOptionsString = updatedOptionsString.Trim();
                    // NoChange is recorded when no attribute value changed; every other rule is
                    // Updated with one "Name: Value" line per changed attribute.
                    if (changedAttributes.Count == 0)
                    {
                        rulesChanges.Add(new(rule.ID, rule.SIDString!, changedBy, RuleStatus.NoChange, "No change in rule options str"));
                    }
                    else
                    {
                        rulesChanges.Add(new(rule.ID, rule.SIDString!, changedBy, RuleStatus.Updated, $"{
                            string.Join(Environment.NewLine, changedAttributes.Select(attr => $"{attr.Name}: {attr.Value}"))
                        }"));
                    }

                    // The rebuilt string replaces the old one in every case, including an empty
                    // one.
                    rule.OptionsString = updatedOptionsString;
                }
            });

            if (updateResult.Error != null!)
            {
                serviceResponse.Error = updateResult.Error;
                return serviceResponse;
            }

            // Recreate the Suricata rules file.
            var saveResult =
                await SaveSuricataRulesFile(
                    rules != null! ? repositoryWrapper.IDSRuleRepository.FindAll(trackChanges: false) : null);
            // With an input list the whole rule table is read without tracking and passed to the
            // file rebuild, otherwise null is passed; because a failure returns here, history is
            // written only after the file is saved.
            if (saveResult.Error != null!)
            {
                serviceResponse.Error = saveResult.Error;
                return serviceResponse;
            }

            // Rules marked NoChange get no history row, and each comment built above is stored as
            // the new attributes.
            foreach (var ruleChange in rulesChanges.Where(c => c.Status != RuleStatus.NoChange))
            {
                await idsLabelsService.UpsertLabelRuleHistoryRow(ruleChange.RuleID, ruleChange.ChangedBy,
                    newAttributes: ruleChange.Comment, status: ruleChange.Status);
            }

            serviceResponse.Content = true;
        }
        catch (Exception ex)
        {
            // Logs the category and search parameters, with N/A for null, and reports the failure
            // as ServerIssue.
            logger.LogError(ex,
                $"IDSRuleService: Error updating category to IDS rules ex: " +
                $"[category: {category?.ToString() ?? "N/A"}, search parameters: {searchParameters?.ToString() ?? "N/A"}]");
            serviceResponse.Error = new ServiceError(ServiceErrorCode.ServerIssue);
        }

        return serviceResponse;
    }

    #endregion
}
