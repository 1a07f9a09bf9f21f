/*
 * Deletes deployment policy templates and IDS rules, reads templates, single rules and a rule's
 * change history, and renders the enabled ruleset for one host service instance as text. Each
 * public method logs, queries _dbcontext through Entity Framework and wraps its outcome in a
 * ServiceResponse, and exceptions raised inside its try block come back as a BackendError
 * response. The ruleset renderer takes the full rule graph from the shared memory cache, or loads
 * and caches it. It then filters and sorts the rules and applies search-and-replace
 * transformations and per-instance attribute overrides to per-call copies of each rule's data and
 * source url. Finally it writes one line per rule. Deletions stage their changes and save once,
 * and the history read runs inside a transaction that it commits or rolls back.
 */
using BrameRix.Data;
using BrameRix.Data.ObjectSyntaxValidator;
using BrameRix.Dtos.HostDtos;
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.ExceptionHandler;
using BrameRix.Infrastructure.Extensions.DtoMapping;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using System.IO.Compression;
using System.Linq.Expressions;
using System.Text;

namespace BrameRix.Services.IDSRuleService
{
    public partial class IDSRuleService : IIDSRuleService
    {
        /// <summary>
        /// Deletes an IDS rule deployment policy template by its ID
        /// </summary>
        /// <param name="templateId">The ID of the template to delete</param>
        /// <param name="deletedBy">The user who performed the deletion</param>
        /// <returns>A response indicating success or failure</returns>
        public async Task<ServiceResponse<bool>> DeleteIdsRuleDeploymentTemplateAsync(long templateId, string deletedBy)
        {
            try
            {
                _logger.LogDebug("Running DeleteIdsRuleDeploymentTemplateAsync with ID: {Id}", templateId);

                // Loads the template tracked because it is passed to Remove below. A missing ID
                // ends with NotFound and nothing changes.
                var existingTemplate = await _dbcontext.IdsRuleDeploymentTemplates
                    .FirstOrDefaultAsync(t => t.Id == templateId);

                if (existingTemplate == null)
                {
                    _logger.LogDebug("Template with ID {Id} not found", templateId);
                    return new ServiceResponse<bool>(false, ResponseStatus.NotFound,
                        $"Template with ID {templateId} was not found.");
                }

                // Check if the template is being used by any rules
                var rulesUsingTemplate = await _dbcontext.IDSRules
                    .AsNoTracking()
                    .Where(r => r.DeploymentTemplateId == templateId)
                    .CountAsync();

                // Any rule whose DeploymentTemplateId points here blocks the delete with
                // BadRequest, and the template stays. For example, three such rules give the
                // message "...because 3 rule(s) are currently using it...".
                if (rulesUsingTemplate > 0)
                {
                    _logger.LogDebug("Cannot delete template with ID {Id} because {Count} rules are using it", templateId, rulesUsingTemplate);
                    return new ServiceResponse<bool>(false, ResponseStatus.BadRequest,
                        $"Cannot delete the deployment policy template because {rulesUsingTemplate} rule(s) are currently using it. Please update those rules to use a different template first.");
                }

                // Remove only stages the deletion and SaveChangesAsync writes it. A failure while
                // saving lands in the catch and is returned as BackendError.
                _dbcontext.IdsRuleDeploymentTemplates.Remove(existingTemplate);
                await _dbcontext.SaveChangesAsync();

                _logger.LogDebug("Successfully deleted deployment policy template with ID: {Id} and Name: {Name}",
                    templateId, existingTemplate.Name);

                return new ServiceResponse<bool>(true, ResponseStatus.Ok,
                    true);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in DeleteIdsRuleDeploymentTemplateAsync: {Msg}", ex.Message);
                _logger.LogDebug(ex.ToString());
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError,
                    "Unexpected error encountered while deleting deployment policy template.");
            }
        }
        /// <summary>
        /// Deletes every rule named by input.Sids, matching on SignatureId rather than the primary
        /// key. It adds one Deleted history entry per rule, built from changedBy and the input's
        /// ChangeReason and Comment. An empty Sids list saves nothing and still returns Ok. A null
        /// list throws in the foreach and comes back as BackendError.
        /// </summary>
        public async Task<ServiceResponse<bool>> DeleteRuleAsync(IDSRulesActionInputDto input, string changedBy)
        {
            try
            {
                foreach (var sid in input.Sids)
                {
                    _logger.LogDebug("Running DeleteRuleAsync for SID: {SID}.", sid);

                    // Loads the rule tracked, together with its relationship, attribute and source
                    // collections, so these related rows are in the context when the rule is
                    // removed.
                    var ruleToDelete = await _dbcontext.IDSRules
                        .Where(r => r.SignatureId == sid)
                        .Include(r => r.RuleIdsHostServiceInstanceRelationships)
                        .Include(r => r.ConfGroupsRulesHostCategoriesRelationships)
                        .Include(r => r.ClusterRuleHostCategoryRelationships)
                        .Include(r => r.HostRulesHostCategoriesRelationships)
                        .Include(r => r.RuleAttributes)
                        .Include(r => r.RuleSources)
                        .FirstOrDefaultAsync();

                    if (ruleToDelete == null)
                    {
                        _logger.LogDebug("Rule with SID: {SID} not found.", sid);
                        return new ServiceResponse<bool>(false, ResponseStatus.NotFound, $"Rule with SID: {sid} not found.");
                    }

                    // Eagerly prepare the ChangeHistoryEntry data upfront
                    var historyEntryBeforeChange = ruleToDelete.ToRuleChangeHistoryEntry(
                            RuleChangeType.Deleted,
                            changedBy,
                            input.ChangeReason,
                            input.Comment
                        );
                    // The history entry is built before Remove, so it records the rule's state as
                    // loaded. The removal and the new history row both go out in the single save
                    // below.
                    _dbcontext.IDSRules.Remove(ruleToDelete);
                    _dbcontext.RuleChangesHistory.Add(historyEntryBeforeChange);

                    _logger.LogDebug("Rule with SID: {SID} marked for deletion and recorded in history.", sid);

                }
                // Saved once, after every SID was found, so a missing SID deletes none of them.
                await _dbcontext.SaveChangesAsync();
                _logger.LogDebug("Exiting DeleteRuleAsync successfully for all specified SIDs.");
                return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in DeleteRuleAsync: {Msg}", ex.Message);
                _logger.LogDebug(ex.ToString());
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "Unexpected error encountered while deleting IDS Rule.");
            }
        }

        /// <summary>
        /// Gets all available IDS rule deployment templates
        /// </summary>
        /// <returns>A collection of deployment policy templates with their associated relationships</returns>
        public async Task<ServiceResponse<ICollection<IdsRuleDeploymentTemplateOutputDto>>> GetAvailableIdsRuleDeploymentTemplatesAsync()
        {
            try
            {
                _logger.LogDebug("Running GetAvailableIdsRuleDeploymentTemplatesAsync");

                // Reads every template untracked, with its cluster, conf group, host and instance
                // links and the entities behind them, for the DTOs built below.
                var templatesData = await _dbcontext.IdsRuleDeploymentTemplates
                    .AsNoTracking()
                    .Include(p => p.Clusters)
                        .ThenInclude(pc => pc.Cluster)
                    .Include(p => p.ConfGroups)
                        .ThenInclude(pg => pg.ConfGroup)
                    .Include(p => p.Hosts)
                        .ThenInclude(ph => ph.Host)
                    .Include(p => p.Instances)
                        .ThenInclude(pi => pi.Instance)
                    .ToListAsync();

                // Fetch all rule counts for all templates in one query
                var templateIds = templatesData.Select(t => t.Id).ToList();
                // Counts rules per template in one grouped query instead of one count per
                // template. The filter maps rules with no template to 0, so they are counted only
                // if 0 is one of the template IDs. Example: templates 1 and 2 with three rules on
                // template 1 give {1: 3}, and the lookup below gives template 2 a count of 0.
                var ruleCounts = await _dbcontext.IDSRules
                    .AsNoTracking()
                    .Where(r => templateIds.Contains(r.DeploymentTemplateId ?? 0))
                    .GroupBy(r => r.DeploymentTemplateId)
                    .Select(g => new { TemplateId = g.Key, Count = g.Count() })
                    .ToDictionaryAsync(x => x.TemplateId, x => (long)x.Count);

                // Convert to DTOs
                var result = templatesData
                    .Select(t => t.ToDto(
                        ruleCounts.TryGetValue(t.Id, out var count) ? count : 0))
                    .ToList();

                _logger.LogDebug("Retrieved {Count} deployment policy templates", result.Count);
                return new ServiceResponse<ICollection<IdsRuleDeploymentTemplateOutputDto>>(true, ResponseStatus.Ok, result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in GetAvailableIdsRuleDeploymentTemplatesAsync: {Msg}", ex.Message);
                _logger.LogDebug(ex.ToString());
                return new ServiceResponse<ICollection<IdsRuleDeploymentTemplateOutputDto>>(false, ResponseStatus.BackendError,
                    "Unexpected error encountered while retrieving deployment policy templates.");
            }
        }
        /// <summary>
        /// Renders the enabled IDS ruleset for one host service instance as a single string, one
        /// rule per line in ascending SID order. cacheEntryNameSuffix keeps cache entries apart,
        /// and awsNetworkFirewallCompatible selects both the rule filter and the transformation
        /// set. definedAwsRuleVariables limits which service names appear in the metadata.
        /// </summary>
        public async Task<ServiceResponse<string>> GetEnabledAndTransformedIDSRulesAsync(AppSettings appSettings, string cacheEntryNameSuffix, bool awsNetworkFirewallCompatible, ICollection<string> definedAwsRuleVariables, HostServiceInstance instance)
        {
            try
            {
                _logger.LogDebug("Running GetEnabledAndTransformedIDSRulesAsync.");
                /*
                 * Step 1: Optimize Caching Logic
                 * - Retrieve the full set of rules from cache instead of querying the database for cached rules.
                 */
                if (_cache.TryGetValue("IDSRules-Full" + cacheEntryNameSuffix, out ICollection<IDSRule>? allRulesFull))
                {
                    // A hit yields the collection held by the cache, which other calls read as
                    // well. That is why later steps never write onto these rules.
                    _logger.LogDebug("Retrieved full rule set from cache.");
                }
                else
                {
                    // On a miss the whole rule graph is loaded untracked, with category, typed
                    // attributes, sources and the deployment template's cluster, conf group, host
                    // and instance links. Filtering happens in memory afterwards, so one cached
                    // entry per suffix serves calls with either value of
                    // awsNetworkFirewallCompatible.
                    _logger.LogDebug("Fetching rule set from database.");

                    // Fetch from database if cache is null or expired
                    allRulesFull = await _dbcontext.IDSRules.AsNoTracking()
                        .Include(rule => rule.Category)
                        .Include(r => r.RuleAttributes)
                            .ThenInclude(ra => ra.AttributeType)
                        .Include(r => r.RuleSources)
                        .Include(r => r.DeploymentTemplate)
                            .ThenInclude(dt => dt.Clusters)
                                .ThenInclude(c => c.Cluster)
                        .Include(r => r.DeploymentTemplate)
                            .ThenInclude(dt => dt.ConfGroups)
                                .ThenInclude(cg => cg.ConfGroup)
                        .Include(r => r.DeploymentTemplate)
                            .ThenInclude(dt => dt.Hosts)
                                .ThenInclude(h => h.Host)
                        .Include(r => r.DeploymentTemplate)
                            .ThenInclude(dt => dt.Instances)
                                .ThenInclude(i => i.Instance)
                        .ToListAsync();

                    // Cache the full dataset
                    TimeSpan slidingExpiration = TimeSpan.FromHours(appSettings.IDSRuleEngineCacheSlidingExpirationInHours);
                    // Both expirations come from AppSettings in hours. For example, 2 and 24 keep
                    // the entry until it goes unread for 2 hours or until 24 hours pass, whichever
                    // comes first.
                    TimeSpan absoluteExpiration = TimeSpan.FromHours(appSettings.IDSRuleEngineCacheAbsoluteExpirationInHours);

                    // Caching requires the sliding window to be strictly shorter than the absolute
                    // one. Otherwise, for example with 24 and 24, nothing is cached and the
                    // freshly loaded rules serve only this call.
                    if (slidingExpiration < absoluteExpiration && allRulesFull is not null)
                    {
                        _cache.Set(
                            "IDSRules-Full" + cacheEntryNameSuffix,
                            allRulesFull,
                            new MemoryCacheEntryOptions
                            {
                                SlidingExpiration = slidingExpiration,
                                AbsoluteExpirationRelativeToNow = absoluteExpiration,
                                PostEvictionCallbacks =
                                {
                                    new PostEvictionCallbackRegistration
                                    {
                                        // The eviction callback receives the service's logger as
                                        // its state object.
                                        EvictionCallback = CacheEvictionCallback.OnCacheEntryEvicted,
                                        State = _logger
                                    }
                                }
                            }
                        );
                        _logger.LogDebug("Full rule set cached.");
                    }
                    else
                    {
                        _logger.LogWarning("Failed to cache the rule set due to invalid cache settings.");
                    }
                }

                /*
                 * Step 2: Process Rules
                 * - Perform in-memory filtering for `IsEnabled = true` and AWS Network Firewall compatibility.
                 */

                // Perform in-memory filtering
                var finalEnabledRuleset = allRulesFull?
                .Where(r => r.IsEnabled && (!awsNetworkFirewallCompatible || r.IsAWSNetworkFirewallCompatible == true))
                .OrderBy(r => r.SignatureId)
                .ToList();

                // With awsNetworkFirewallCompatible set, only rules whose
                // IsAWSNetworkFirewallCompatible is exactly true pass, so null counts as
                // incompatible. When no rule is left the call ends with BadRequest and no text.
                if (finalEnabledRuleset == null || finalEnabledRuleset.Count == 0)
                {
                    _logger.LogWarning("No Enabled Rules Are Found");
                    _logger.LogDebug("Exiting GetEnabledAndTransformedRuleset.");
                    return new ServiceResponse<string>(
                        false,
                        ResponseStatus.BadRequest,
                        "Failed to read the Rules from the database. No Enabled Rules Are Found."
                    );
                }

                // The rules may come from the cache that other calls and instances share, so this
                // call's transformed data and source urls are kept here, not written onto the rules.
                var ruleData = finalEnabledRuleset.ToDictionary(r => r, r => r.Data);
                // Each rule's first source supplies the url. A rule with no sources makes First
                // throw, which the outer catch returns as BackendError.
                var ruleSourceUrls = finalEnabledRuleset.ToDictionary(r => r, r => r.RuleSources.First().SourceUrl);

                /*
                 * Step 3: Apply Transformation Rules
                 * - Process each rule and apply transformations sequentially.
                 */

                // Fetch transformation rules
                var applicableTransformationRules = await _dbcontext
                    .IDSRuleTransformations
                    .AsNoTracking()
                    .Where(tr => tr.ApplyAwsNetworkFirewallTransform == awsNetworkFirewallCompatible)
                    .OrderBy(rt => rt.Position)
                    .ToListAsync();

                // Check if there are applicable transformations
                if (applicableTransformationRules == null || applicableTransformationRules.Count == 0)
                {
                    _logger.LogWarning("No applicable transformation Rules were found.");
                }
                else
                {
                    // Only transformations whose ApplyAwsNetworkFirewallTransform equals the flag
                    // take part, in Position order. Each one works on the result of the previous
                    // one, on both the rule data and the source url. With "a"→"b" at position 1
                    // and "b"→"c" at position 2, data "a" ends as "c". A null value stays null.
                    foreach (var rule in finalEnabledRuleset)
                    {
                        // Apply transformation rules
                        foreach (var transformation in applicableTransformationRules)
                        {
                            _logger.LogDebug("Original ({0}) - Value : {1}.", transformation.Search, ruleData[rule]);

                            ruleData[rule] = ruleData[rule]?.Replace(transformation.Search, transformation.Replace);

                            _logger.LogDebug("Transformed ({0}) - Value : {1}.", transformation.Search, ruleData[rule]);

                            _logger.LogDebug("Original ({0}) - Source Url: {1}.", transformation.Search, ruleSourceUrls[rule]);

                            ruleSourceUrls[rule] = ruleSourceUrls[rule]?.Replace(transformation.Search, transformation.Replace);

                            _logger.LogDebug("Transformed ({0}) - Source Url: {1}.", transformation.Search, ruleSourceUrls[rule]);
                        }
                    }
                }

                /*
                 *  Step 4: Start Build the Content For the Final Enabled IDS Ruleset
                 */
                StringBuilder ruleSetContent = new StringBuilder();
                // Each enabled rule becomes one output line. Instance edits are read per rule from
                // the database, not from the cached rule graph.
                foreach (var rule in finalEnabledRuleset)
                {
                    _logger.LogDebug("Applying Instance Edits On Rule With SID: {SID} & SMG: {SMG}.", rule.SignatureId, rule.SignatureMessage);

                    /*
                     * Step 5: Apply Instance Edits
                     * - Process each rule and apply the enabled instance overrides sequentially.
                     */

                    // Fetch instance edit rules
                    IList<IDSRuleHostServiceInstancehRelationship> applicableInstanceEditRules = await _dbcontext.IdsRuleHostServiceInstanceRelationships.AsNoTracking()
                        .Where(ire => ire.RuleSid == rule.SignatureId
                            && ire.InstanceId == instance.Id
                            && ire.IsEnabled == true)
                        .Include(ire => ire.InstanceOverrideAttribute)
                        .Include(ire => ire.RuleAttribute)
                        .ToListAsync();

                    // Check if there are applicable instance edits
                    if (applicableInstanceEditRules == null || applicableInstanceEditRules.Count == 0)
                    {
                        _logger.LogDebug("No applicable instance edits were found for rule having SID: {SID}.", rule.SignatureId);
                    }
                    else
                    {
                        // Only edits for this rule's SID on the given instance with IsEnabled true
                        // are applied, in the order the query returns them. An edit without an
                        // override attribute is skipped.
                        foreach (var instance_edit in applicableInstanceEditRules)
                        {
                            _logger.LogDebug("Started Applying Instance Override On Rule With SID: {SID} & InstanceOverrideAttribute: {Attr}.", instance_edit.RuleSid, instance_edit.InstanceOverrideAttribute);

                            if (instance_edit.InstanceOverrideAttribute != null)
                            {
                                //If the object is inside of a (), e.g. msg:"Say hi" then you need to replace the object inside the string, e.g. this rule becomes msg:"I say hi" if you replace msg:"Say hi" with msg:"I say hi"
                                var ruleAttribute = rule.RuleAttributes.FirstOrDefault(ra => ra.AttributeType.Id == instance_edit.InstanceOverrideAttribute.AttributeTypeId);
                                // The text to find is the rule's first attribute of the override's
                                // type, written as name:value. If the rule has no such attribute,
                                // this evaluates to just ":" and is never used.
                                var oldRuleObject = ruleAttribute?.RuleAttributeName + ":" + ruleAttribute?.RuleAttributeValue;
                                // For attribute types 1, 6 and 8 the replacement wraps the value
                                // in a backslash and quote on each side; other types use
                                // name:value as is. For example, name msg with value x gives
                                // msg:\"x\" for those three types and msg:x otherwise.
                                var newRuleObject = instance_edit.InstanceOverrideAttribute.AttributeTypeId is 1 or 6 or 8 ? instance_edit.InstanceOverrideAttribute.RuleAttributeName + ":\\\"" + instance_edit.InstanceOverrideAttribute.RuleAttributeValue + "\\\"" : instance_edit.InstanceOverrideAttribute.RuleAttributeName + ":" + instance_edit.InstanceOverrideAttribute.RuleAttributeValue;

                                // String.Replace swaps every occurrence of the old name:value
                                // text, and later edits see the result of earlier ones.
                                _logger.LogDebug("Original ({0}) - Value : {1}.", instance_edit.RuleAttribute.Description, ruleData[rule]);

                                // A rule without an attribute of the override's type has nothing to replace.
                                if (ruleAttribute != null)
                                    ruleData[rule] = ruleData[rule]?.Replace(oldRuleObject!, newRuleObject);

                                _logger.LogDebug("Transformed ({0}) - Value : {1}.", instance_edit.RuleAttribute.Description, ruleData[rule]);
                            }
                        }
                    }

                    /*
                     *  Step 6: Start Building Each Rule To Be Added In The Final Content Of The Ruleset
                     */

                    string dataPart = "";
                    // Holds the shared sid and rev options; for example, SID 2001 with revision 3
                    // gives sid:2001;rev:3;.
                    const string commonPart = "sid:{0};rev:{1};";

                    // The generated metadata is built unless the call is AWS-compatible and the
                    // rule's Metadata already contains rule-source. In that case the stored
                    // Metadata is reused and only the source url is appended.
                    if (!awsNetworkFirewallCompatible || (awsNetworkFirewallCompatible && (rule.Metadata is null || !rule.Metadata.Contains("rule-source"))))
                    {
                        // The first source's type picks the reference format. Type 1 builds a
                        // snort.org url from the SID, and type 2 adds the update year and an
                        // emergingthreats.net url from the SID. Any other type uses a fixed url
                        // text and no SID.
                        switch (rule.RuleSources.First().RuleSourceTypeId)
                        {
                            case 1:
                                // The common arguments are the severity, the creation year, the
                                // transformed source url with each # written as %23, and the
                                // entries of definedAwsRuleVariables that rule.Service contains,
                                // joined by commas. The CVE numbers follow, joined by commas with
                                // the CVE- prefix dropped, so CVE-2021-1 and CVE-2022-2 become
                                // 2021-1, 2022-2. A rule with no class type formats as an empty
                                // classtype.
                                dataPart = string.Format("metadata:signature_severity {0}, created_at {1}, rule-source url {2}, service {3};reference:cve,{4};reference:url,www.snort.org/ids/ids{5};classtype:{6};",
                                    rule.Severity, rule.SignatureCreationDate.ToString("yyyy"), ruleSourceUrls[rule]!.Replace("#", "%23"), string.Join(", ", definedAwsRuleVariables.Where(e => rule.Service!.Contains(e))), string.Join(", ", rule.Cves!.Select(c => c.CveNumber)).Replace("CVE-", ""), rule.SignatureId, rule.RuleClassTypes!.Select(rct => rct.ClassName).FirstOrDefault());
                                break;

                            case 2:
                                dataPart = string.Format("metadata:signature_severity {0}, created_at {1}, updated_at {2}, rule-source url {3}, service {4};reference:cve,{5};reference:url,rules.emergingthreats.net/open/{6};classtype:{7};",
                                    rule.Severity, rule.SignatureCreationDate.ToString("yyyy"), rule.SignatureUpdateDate.ToString("yyyy"), ruleSourceUrls[rule]!.Replace("#", "%23"), string.Join(", ", definedAwsRuleVariables.Where(e => rule.Service!.Contains(e))), string.Join(", ", rule.Cves!.Select(c => c.CveNumber)).Replace("CVE-", ""), rule.SignatureId, rule.RuleClassTypes!.Select(rct => rct.ClassName).FirstOrDefault());
                                break;

                            default:
                                dataPart = string.Format("metadata:signature_severity {0}, created_at {1}, rule-source url {2}, service {3};reference:cve,{4};reference:url,www;classtype:{5};",
                                    rule.Severity, rule.SignatureCreationDate.ToString("yyyy"), ruleSourceUrls[rule]!.Replace("#", "%23"), string.Join(", ", definedAwsRuleVariables.Where(e => rule.Service!.Contains(e))), string.Join(", ", rule.Cves!.Select(c => c.CveNumber)).Replace("CVE-", ""), rule.RuleClassTypes!.Select(rct => rct.ClassName).FirstOrDefault());
                                break;
                        }
                    }
                    else
                    {
                        // Example: Metadata "a b, rule-source x" with url "u#1" gives metadata:a
                        // b, rule-source x, rule-source url u%231;.
                        dataPart = string.Format("metadata:{0}, rule-source url {1};",
                                rule.Metadata, ruleSourceUrls[rule]!.Replace("#", "%23"));
                    }

                    // The line holds the action, protocol, source variable, source ports,
                    // direction, destination variable and destination ports. In parentheses follow
                    // the transformed data, sid and rev, the metadata part and a policies value
                    // cast to int. Ports are trimmed and each _ becomes !, so "_80 " turns into
                    // !80.
                    ruleSetContent.Append($"{rule.Action} {rule.Protocol} {rule.Source.Variable!} {rule.SourcePorts.Trim().Replace("_", "!")} {rule.Direction} {rule.Destination.Variable!} {rule.DestinationPorts.Trim().Replace("_", "!")} ({ruleData[rule]}{string.Format(commonPart, rule.SignatureId, rule.SignatureRevision)}{dataPart}policies: {(int)(rule.Clusters.Count>0? AddAllClustersConfGroupsHosts():AddConfGroupsHosts())})");
                    // Environment.NewLine makes the separator that of the host platform, so the
                    // text uses CRLF on Windows and LF elsewhere.
                    ruleSetContent.Append(Environment.NewLine);

                    _logger.LogDebug("Applied Instance Edits On Rule With SID: {SID} & SMG: {SMG}.", rule.SignatureId, rule.SignatureMessage);
                }

                return new ServiceResponse<string>(true, ResponseStatus.Ok, ruleSetContent.ToString());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in GetEnabledAndTransformedIDSRulesAsync: {Msg}", ex.Message);
                _logger.LogDebug(ex.ToString());
                // The failure message carries the exception's own message after the fixed text.
                return new ServiceResponse<string>(false, ResponseStatus.BackendError, "Unexpected error encountered while retrieving enabled and transformed ids rules. " + ex.Message);
            }
        }

        /// <summary>
        /// Looks a rule up by its primary key Id, not its SID. It loads the rule untracked with
        /// category, attributes, sources and the deployment template with its linked clusters, conf
        /// groups, hosts and instances, then maps it with ToDto.
        /// </summary>
        public async Task<ServiceResponse<IDSRuleOutputDto>> GetIDSRuleAsync(long ruleId)
        {
            try
            {
                _logger.LogDebug("Running GetIDSRuleAsync with ruleId: {Id}.", ruleId);

                var rule = await _dbcontext.IDSRules.AsNoTracking().Where(r => r.Id == ruleId)
                    .Include(r => r.Category)
                    .Include(r => r.RuleAttributes)
                    .Include(r => r.RuleSources)
                    .Include(r => r.DeploymentTemplate!)
                        .ThenInclude(dt => dt.Clusters!)
                            .ThenInclude(c => c.Cluster)
                    .Include(r => r.DeploymentTemplate!)
                        .ThenInclude(dt => dt.ConfGroups!)
                            .ThenInclude(cg => cg.ConfGroup)
                    .Include(r => r.DeploymentTemplate!)
                        .ThenInclude(dt => dt.Hosts!)
                            .ThenInclude(h => h.Host)
                    .Include(r => r.DeploymentTemplate!)
                        .ThenInclude(dt => dt.Instances!)
                            .ThenInclude(i => i.Instance)
                    .FirstOrDefaultAsync();

                if (rule is null)
                {
                    _logger.LogWarning("Rule with Id: {Id} not found", ruleId);
                    return new ServiceResponse<IDSRuleOutputDto>(false, ResponseStatus.NotFound, $"Rule with Id: {ruleId} not found");
                }

                _logger.LogDebug("Rule found with SID: {SID} ,Msg: {Msg}", rule.SignatureId, rule.SignatureMessage);
                _logger.LogDebug("Exiting GetIDSRuleAsync successfully");

                return new ServiceResponse<IDSRuleOutputDto>(true, ResponseStatus.Ok, rule.ToDto());
            }
            catch (Exception ex)
            {
                _logger.LogError("Error in GetIDSRuleAsync: {Msg}", ex.Message);
                _logger.LogDebug(ex.ToString());
                return new ServiceResponse<IDSRuleOutputDto>(false, ResponseStatus.BackendError, "Unexpected error encountered while retrieving IDS Rule.");
            }
        }
        /// <summary>
        /// Gets the history of changes for an IDS rule with the specified Snort ID (SID) with filtering and sorting options
        /// </summary>
        /// <param name="sid">The Snort ID (SID) of the rule to retrieve history for</param>
        /// <returns>A response containing the rule's change history</returns>
        public async Task<ServiceResponse<IdsRuleChangesHistoryOutputDto>> GetIDSRuleChangesHistoryAsync(
            long sid,
            RuleChangeType? ruleChangeType,
            RuleChangedItem? ruleChangedItem,
            string? createdBy,
            DateTime? createdAtFrom,
            DateTime? createdAtTo,
            string? orderBy,
            bool descendingOrder,
            int page,
            int pageSize)
        {
            // await using disposes the transaction object on every exit, including the NotFound
            // return, which reaches neither the commit nor the rollback.
            await using var transactionResult = await BeginTransactionWithIsolationAsync();

            try
            {
                _logger.LogDebug("Running GetIDSRuleChangesHistoryAsync for SID: {SID}", sid);

                // First check if the rule exists
                var ruleExists = await _dbcontext.IDSRules.AnyAsync(r => r.SignatureId == sid);

                // The check is against current rules only, so a deleted rule's SID gives NotFound
                // even if history rows for it exist.
                if (!ruleExists)
                {
                    _logger.LogDebug("Rule with SID: {SID} not found", sid);
                    return new ServiceResponse<IdsRuleChangesHistoryOutputDto>(false, ResponseStatus.NotFound,
                        $"Rule with SID: {sid} not found.");
                }

                // Apply filters
                var query = _dbcontext.RuleChangesHistory
                    .AsNoTracking()
                    .Where(rch => rch.SignatureId == sid);

                // Apply filters if they were provided
                if (ruleChangeType.HasValue)
                {
                    query = query.Where(rch => rch.RuleChangeType == ruleChangeType);
                }

                if (ruleChangedItem.HasValue)
                {
                    query = query.Where(rch => rch.RuleChangedItem == ruleChangedItem);
                }

                // createdBy matches as a substring of CreatedBy, and a null or empty value applies
                // no filter.
                if (!string.IsNullOrEmpty(createdBy))
                {
                    query = query.Where(rch => rch.CreatedBy.Contains(createdBy));
                }

                // Both date bounds are inclusive, so a row created exactly at createdAtFrom or
                // createdAtTo is kept.
                if (createdAtFrom.HasValue)
                {
                    query = query.Where(rch => rch.CreatedAt >= createdAtFrom.Value);
                }

                if (createdAtTo.HasValue)
                {
                    query = query.Where(rch => rch.CreatedAt <= createdAtTo.Value);
                }

                // Count total records before pagination
                var totalCount = await query.CountAsync();

                // Apply sorting

                query = ApplyOrderingForGetIDSRuleChangesHistory(orderBy, descendingOrder, page, pageSize, query);

                // totalCount was taken after filtering but before
                // ApplyOrderingForGetIDSRuleChangesHistory, which also receives page and pageSize.
                // So TotalCount reports all matching entries, while Rules holds only what the
                // returned query yields.
                var rulesChangeHistory = await query.ToListAsync();

                _logger.LogDebug("Retrieved {Count} history entries for rule with SID: {SID}", rulesChangeHistory.Count, sid);

                // The commit runs after the reads and before mapping. An exception anywhere in the
                // try block goes to RollbackTransactionAsync instead.
                await CommitTransactionAsync();

                var result = new IdsRuleChangesHistoryOutputDto
                {
                    TotalCount = totalCount,
                    Rules = rulesChangeHistory?.Select(h => h.ToDto())
                        .ToList()
                };

                return new ServiceResponse<IdsRuleChangesHistoryOutputDto>(
                    true, ResponseStatus.Ok, result);
            }
            catch (Exception ex)
            {
                await RollbackTransactionAsync();
                _logger.LogError(ex, "Error in GetIDSRuleChangesHistoryAsync: {Msg}", ex.Message);
                _logger.LogDebug(ex.ToString());
                return new ServiceResponse<IdsRuleChangesHistoryOutputDto>(false,
                    ResponseStatus.BackendError, "Unexpected error encountered while retrieving IDS Rule change history.");
            }
        }
        /// <summary>
        /// Gets an IDS rule deployment policy template by its unique identifier
        /// </summary>
        /// <param name="templateId">The ID of the template to retrieve</param>
        /// <returns>A response containing the deployment policy template with its associated relationships</returns>
        public async Task<ServiceResponse<IdsRuleDeploymentTemplateOutputDto>> GetIdsRuleDeploymentTemplateAsync(long templateId)
        {
            try
            {
                _logger.LogDebug("Running GetIdsRuleDeploymentTemplateAsync with ID: {Id}", templateId);

                // Get the template with all its relationships
                var template = await _dbcontext.IdsRuleDeploymentTemplates
                    .AsNoTracking()
                    .Include(p => p.Clusters)
                        .ThenInclude(pc => pc.Cluster)
                    .Include(p => p.ConfGroups)
                        .ThenInclude(pg => pg.ConfGroup)
                    .Include(p => p.Hosts)
                        .ThenInclude(ph => ph.Host)
                    .Include(p => p.Instances)
                        .ThenInclude(pi => pi.Instance)
                    .FirstOrDefaultAsync(t => t.Id == templateId);

                // A missing ID returns NotFound before any rule count is taken.
                if (template == null)
                {
                    _logger.LogDebug("Template with ID {Id} not found", templateId);
                    return new ServiceResponse<IdsRuleDeploymentTemplateOutputDto>(false, ResponseStatus.NotFound,
                        $"Deployment policy template with ID {templateId} was not found.");
                }

                _logger.LogDebug("Successfully retrieved deployment policy template with ID: {Id} and Name: {Name}",
                    template.Id, template.Name);

                // Get the count of rules using this template
                var rulesCount = await _dbcontext.IDSRules.AsNoTracking()
                    .Where(r => r.DeploymentTemplateId == template.Id).CountAsync();

                _logger.LogDebug("Template with ID {Id} is used by {Count} rules", templateId, rulesCount);

                // The rule count comes from a separate query on IDSRules.DeploymentTemplateId and
                // is passed into ToDto with the template.
                var result = new ServiceResponse<IdsRuleDeploymentTemplateOutputDto>(true, ResponseStatus.Ok, template.ToDto(rulesCount));

                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in GetIdsRuleDeploymentTemplateAsync: {Msg}", ex.Message);
                _logger.LogDebug(ex.ToString());
                return new ServiceResponse<IdsRuleDeploymentTemplateOutputDto>(false, ResponseStatus.BackendError,
                    "Unexpected error encountered while retrieving deployment policy template.");
            }
        }
    }
}
