/*
 * Updates a stored IDS rule from user input in one unit of work: it loads the tracked rule,
 * validates the category, clusters, parsed signature source, SID/revision uniqueness and the
 * enabled-revision rule, and only then changes fields. Each changed field it audits is written to
 * a RuleChange row, and all rows from one call share one correlation id and one timestamp. Rule
 * attributes are rebuilt from the parsed source plus the user-added input attributes. Every early
 * return comes before any entity is changed, and a single SaveChangesAsync at the end persists the
 * rule, its attributes, clusters and change rows together.
 */
using System.Collections.ObjectModel;
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;


namespace BrameRix.Services;

public partial class IDSRuleService : IIDSRuleService
{
    /// <summary>
    /// Returns Ok with true after saving, NotFound for a missing rule, category or cluster,
    /// ParseError when the source does not parse, BadRequest for a SID/revision clash or a second
    /// enabled revision, and BackendError when the revision check fails or any exception is thrown;
    /// changedBy is stored as CreatedBy on every RuleChange.
    /// </summary>
    public async Task<ServiceResponse<bool>> UpdateIDSRuleAsync(
        Guid ruleId, 
        UpdateIDSRuleInputDto input,
        string changedBy
    )
    {
        _logger.LogDebug("Running UpdateIDSRuleAsync with ruleId: {Id} ,input: {Input}", ruleId, input);
        try
        {
            // The rule is loaded with tracking, and with its category, attributes, sources and
            // clusters, so the comparisons below see current values and the property edits are
            // saved by the final SaveChangesAsync.
            var existingRule = await _dbcontext.IDSRules
                .Include(r => r.Category)
                .Include(r => r.RuleAttributes)
                .Include(r => r.RuleSources)
                .Include(r => r.Clusters)
                .FirstOrDefaultAsync(r => r.Id == ruleId);
            if (existingRule == null)
            {
                _logger.LogWarning("Rule with Id: {Id} not found", ruleId);
                return new ServiceResponse<bool>(
                    false,
                    ResponseStatus.NotFound,
                    $"Rule with Id: {ruleId} not found"
                );
            }
            
            Category? category = null;
            // When input.Category or its Id is null, category stays null, and the comparison
            // further down clears a category the rule already has.
            if (input.Category?.Id != null)
            {
                category = await _dbcontext.Categories.FindAsync(input.Category.Id);
                if (category == null)
                {
                    _logger.LogWarning("Category with Id: {Id} not found", input.Category.Id);
                    return new ServiceResponse<bool>(
                        false,
                        ResponseStatus.NotFound,
                        $"Category with Id: {input.Category.Id} not found"
                    );
                }
            }

            var dbClusters = new List<Cluster>();
            // Clusters are only looked up when the rule is deployed somewhere and ids were given;
            // otherwise dbClusters stays empty. A non-Nowhere target with an empty list therefore
            // ends with every existing cluster removed from the rule.
            if (input.WhereToDeploy != WhereToDeploy.Nowhere && input.Clusters is { Count: > 0 })
            {
                dbClusters = await _dbcontext.Clusters.AsNoTracking().Where(c => 
                    input.Clusters
                        .Select(c => c.Id)
                        .Contains(c.Id)
                ).ToListAsync();
                
                // Compared against the distinct id count so repeated ids in the input do not cause
                // a false miss: input ids A, A, B with A and B in the database gives 2 == 2.
                if (dbClusters.Count != input.Clusters.Select(c => c.Id).Distinct().Count())
                {
                    var notFound = input.Clusters.Where(c => !dbClusters.Select(x => x.Id).Contains(c.Id)).ToList();
                    _logger.LogWarning("Clusters with the following IDs were not found: {Clusters}", string.Join(", ", notFound.Select(c => c.Id.ToString())));
                    return new ServiceResponse<bool>(
                        false,
                        ResponseStatus.NotFound,
                        $"Clusters with the following IDs were not found: {string.Join(", ", notFound.Select(c => c.Id.ToString()))}"
                    );
                }
            }

            // Item1 of the parsed result supplies the signature fields used below and Item2 the
            // parsed attributes; validation stops here when Success is false.
            var parsedRule = await ParseIDSRuleAsync(input.SignatureSourceCode, false);
            if (!parsedRule.Success)
            {
                _logger.LogWarning("IDS Rule parsing error: {Msg}", parsedRule.Description);
                return new ServiceResponse<bool>(
                    false,
                    ResponseStatus.ParseError,
                    $"IDS Rule parsing error: {parsedRule.Description}"
                );
            }

            // Looks for a different rule that already has the new SID and revision; the rule being
            // updated is excluded, so keeping the same SID and revision is allowed.
            var rule =  await _dbcontext.IDSRules.AsNoTracking()
                                                .Where(r => r.Id != ruleId 
                                                    && r.SignatureId == parsedRule.Data.Item1.SignatureId
                                                    && r.SignatureRev == parsedRule.Data.Item1.SignatureRev)
                                                .FirstOrDefaultAsync();
            if (rule != null)
            {
                _logger.LogWarning("IDS Rule With Same SID & Revision already Exist.");
                return new ServiceResponse<bool>(
                    false,
                    ResponseStatus.BadRequest,
                    $"IDS Rule With Same SID & Revision already Exist."
                );
            }

            // The revision check runs only when the requested status is Enabled. Data true means
            // another revision is enabled and the update is refused; a failed check is reported as
            // a backend error rather than being ignored.
            if (input.Status == SignatureStatus.Enabled)
            {
                var otherRuleRevStatus = await IsRuleHavingOtherRevisionsEnabled(ruleId, parsedRule.Data.Item1);
                if (otherRuleRevStatus.Success)
                {
                    if (otherRuleRevStatus.Data)
                    {
                        return new ServiceResponse<bool>(
                            false,
                            ResponseStatus.BadRequest,
                            $"{otherRuleRevStatus.Description}, you can not have two revisions of the same SID enabled at the same time."
                        );
                    }
                }
                else
                {
                    _logger.LogWarning(
                        "Error while verifying other rule revision status, description: {Desc}",
                        otherRuleRevStatus.Description
                    );
                    return new ServiceResponse<bool>(
                        false,
                        ResponseStatus.BackendError,
                        "Error while verifying other rule revision status."
                    );
                }
            }
            
            _logger.LogDebug("updating the rule fields...");
            // One correlation id and one timestamp are shared by every RuleChange from this call,
            // so the rows can be grouped as a single edit.
            var changesCorrelationId = UuidExtensions.Uuid7.Guid();
            var updateTime = _dateTimeProvider.UtcNow;
            var changes = new List<RuleChange>();
            // Compared with the parser's source code, not the raw input, so the stored text is
            // always the parsed form.
            if (existingRule.SignatureSourceCode != parsedRule.Data.Item1.SignatureSourceCode)
            {
                changes.Add(new RuleChange
                {
                    SignatureId = existingRule.SignatureId,
                    ChangesCorrelationId = changesCorrelationId,
                    SignatureRev = existingRule.SignatureRev,
                    ChangeType = RuleChangeType.RuleRevisionUpdated,
                    ChangedItem = RuleChangedItem.SourceCode,
                    OldValue = existingRule.SignatureSourceCode,
                    NewValue = parsedRule.Data.Item1.SignatureSourceCode,
                    CreatedBy = changedBy,
                    CreatedAt = updateTime
                });
                existingRule.SignatureSourceCode = parsedRule.Data.Item1.SignatureSourceCode;
                _dbcontext.Entry(existingRule).Property(x => x.SignatureSourceCode).IsModified = true;
            }

            // A non-blank action from the input overrides the action parsed from the source; blank
            // or whitespace falls back to the parsed one.
            var signatureAction = !string.IsNullOrWhiteSpace(input.SignatureAction)
                ? input.SignatureAction
                : parsedRule.Data.Item1.SignatureAction;
            if (existingRule.SignatureAction != signatureAction)
            {
                changes.Add(new RuleChange
                {
                    SignatureId = existingRule.SignatureId,
                    ChangesCorrelationId = changesCorrelationId,
                    SignatureRev = existingRule.SignatureRev,
                    ChangeType = RuleChangeType.RuleRevisionUpdated,
                    ChangedItem = RuleChangedItem.ActionOverrideSettings,
                    OldValue = existingRule.SignatureAction,
                    NewValue = signatureAction,
                    CreatedBy = changedBy,
                    CreatedAt = updateTime
                });
                existingRule.SignatureAction = signatureAction;
                _dbcontext.Entry(existingRule).Property(x => x.SignatureAction).IsModified = true;
            }

            // Message, SID, revision and classtype are copied from the parsed rule without a
            // RuleChange entry; the source-code change above already covers them.
            if (existingRule.SignatureMessage != parsedRule.Data.Item1.SignatureMessage)
            {
                existingRule.SignatureMessage = parsedRule.Data.Item1.SignatureMessage;
                _dbcontext.Entry(existingRule).Property(x => x.SignatureMessage).IsModified = true;
            }

            if (existingRule.SignatureId != parsedRule.Data.Item1.SignatureId)
            {
                existingRule.SignatureId = parsedRule.Data.Item1.SignatureId;
                _dbcontext.Entry(existingRule).Property(x => x.SignatureId).IsModified = true;
            }
            
            if (existingRule.SignatureRev != parsedRule.Data.Item1.SignatureRev)
            {
                existingRule.SignatureRev = parsedRule.Data.Item1.SignatureRev;
                _dbcontext.Entry(existingRule).Property(x => x.SignatureRev).IsModified = true;
            }

            if (existingRule.SignatureClasstype != parsedRule.Data.Item1.SignatureClasstype)
            {
                existingRule.SignatureClasstype = parsedRule.Data.Item1.SignatureClasstype;
                _dbcontext.Entry(existingRule).Property(x => x.SignatureClasstype).IsModified = true;
            }

            // A missing or non-positive input priority falls back to the parsed one: input 0 or -1
            // gives the parsed priority, input 3 gives 3.
            Nullable<long> priority = null;
            if (input.SignaturePriority == null)
            {
                priority = parsedRule.Data.Item1.SignaturePriority;
            }
            else if (input.SignaturePriority <= 0)
            {
                priority = parsedRule.Data.Item1.SignaturePriority;
            }
            else
            {
                priority = input.SignaturePriority;
            }
            if (existingRule.SignaturePriority != priority)
            {
                changes.Add(new RuleChange
                {
                    SignatureId = existingRule.SignatureId,
                    ChangesCorrelationId = changesCorrelationId,
                    SignatureRev = existingRule.SignatureRev,
                    ChangeType = RuleChangeType.RuleRevisionUpdated,
                    ChangedItem = RuleChangedItem.PriorityOverrideSettings,
                    OldValue = existingRule.SignaturePriority.ToString(),
                    NewValue = priority.ToString(),
                    CreatedBy = changedBy,
                    CreatedAt = updateTime
                });
                existingRule.SignaturePriority = priority;
                _dbcontext.Entry(existingRule).Property(x => x.SignaturePriority).IsModified = true;
            }

            // Same override rule as the action: a non-blank input target wins, otherwise the
            // parsed target is used.
            var signatureTarget = !string.IsNullOrWhiteSpace(input.SignatureTarget) ? input.SignatureTarget : parsedRule.Data.Item1.SignatureTarget;
            if (existingRule.SignatureTarget != signatureTarget)
            {
                changes.Add(new RuleChange
                {
                    SignatureId = existingRule.SignatureId,
                    ChangesCorrelationId = changesCorrelationId,
                    SignatureRev = existingRule.SignatureRev,
                    ChangeType = RuleChangeType.RuleRevisionUpdated,
                    ChangedItem = RuleChangedItem.TargetOverrideSettings,
                    OldValue = existingRule.SignatureTarget,
                    NewValue = signatureTarget,
                    CreatedBy = changedBy,
                    CreatedAt = updateTime
                });
                existingRule.SignatureTarget = signatureTarget;
                _dbcontext.Entry(existingRule).Property(x => x.SignatureTarget).IsModified = true;
            }
            
            // The thresholds are compared by their string forms, so two null values count as equal
            // and only a textual difference records a change.
            var threshold = input.SignatureThreshold != null ? input.SignatureThreshold :  parsedRule.Data.Item1.SignatureThreshold;
            if (existingRule.SignatureThreshold?.ToString() != threshold?.ToString())
            {
                changes.Add(new RuleChange
                {
                    SignatureId = existingRule.SignatureId,
                    ChangesCorrelationId = changesCorrelationId,
                    SignatureRev = existingRule.SignatureRev,
                    ChangeType = RuleChangeType.RuleRevisionUpdated,
                    ChangedItem = RuleChangedItem.ThresholdOverrideSettings,
                    OldValue = existingRule.SignatureThreshold?.ToString(),
                    NewValue = threshold?.ToString(),
                    CreatedBy = changedBy,
                    CreatedAt = updateTime
                });
                existingRule.SignatureThreshold = threshold;
                _dbcontext.Entry(existingRule).Property(x => x.SignatureThreshold).IsModified = true;
            }

            // Status comes straight from the input; the enabled-revision check above has already
            // cleared an Enabled value.
            if (existingRule.Status != input.Status)
            {
                changes.Add(new RuleChange
                {
                    SignatureId = existingRule.SignatureId,
                    ChangesCorrelationId = changesCorrelationId,
                    SignatureRev = existingRule.SignatureRev,
                    ChangeType = RuleChangeType.RuleRevisionUpdated,
                    ChangedItem = RuleChangedItem.Status,
                    OldValue = Utils.GetSignatureStatusAsString(existingRule.Status),
                    NewValue = Utils.GetSignatureStatusAsString(input.Status),
                    CreatedBy = changedBy,
                    CreatedAt = updateTime
                });
                existingRule.Status = input.Status;
                _dbcontext.Entry(existingRule).Property(x => x.Status).IsModified = true;
            }

            // Reference comparison between the loaded category and the one found by id; a null
            // category on both sides records nothing.
            if (existingRule.Category != category)
            {
                changes.Add(new RuleChange
                {
                    SignatureId = existingRule.SignatureId,
                    ChangesCorrelationId = changesCorrelationId,
                    SignatureRev = existingRule.SignatureRev,
                    ChangeType = RuleChangeType.RuleRevisionUpdated,
                    ChangedItem = RuleChangedItem.Category,
                    OldValue = existingRule.Category?.Name,
                    NewValue = category?.Name,
                    CreatedBy = changedBy,
                    CreatedAt = updateTime
                });
                existingRule.Category = category;
                _dbcontext.Entry(existingRule).Reference(x => x.Category).IsModified = true;
            }

            // Deployment counts as changed when the target differs, or when the target is not
            // Nowhere and the sorted cluster ids differ: existing 2,1 against new 1,2 sort to the
            // same sequence and record nothing.
            if (existingRule.WhereToDeploy != input.WhereToDeploy || (input.WhereToDeploy != WhereToDeploy.Nowhere && !existingRule.Clusters.Select(c => c.Id).Order().SequenceEqual(dbClusters.Select(c => c.Id).Order())))
            {
                // Captured before the clusters are edited so the change row holds the previous
                // deployment.
                var oldValue = Utils.GetDeploymentSettingsAsString(existingRule.WhereToDeploy, existingRule.Clusters);
                existingRule.WhereToDeploy = input.WhereToDeploy;
                _dbcontext.Entry(existingRule).Property(x => x.WhereToDeploy).IsModified = true;

                // For clusters need to do a little bit more Entity Framework Work
                if (input.WhereToDeploy != WhereToDeploy.Nowhere)
                {
                    // Ensures a collection exists before the removal and addition passes.
                    existingRule.Clusters ??= new List<Cluster>();

                    // remove
                    foreach (var existingRuleCluster in existingRule.Clusters.ToList())
                    {
                        // The loop walks a ToList snapshot, so removing from Clusters while
                        // looping does not break the enumeration; clusters missing from the
                        // validated set are dropped.
                        if (!dbClusters.Select(c => c.Id).Contains(existingRuleCluster.Id))
                        {
                            existingRule.Clusters?.Remove(existingRuleCluster);
                        }
                    }

                    // add
                    foreach (var dbCluster in dbClusters)
                    {
                        // Only clusters not already attached are added, so a cluster is never
                        // linked to the rule twice.
                        if (!existingRule.Clusters.Select(c => c.Id).Contains(dbCluster.Id))
                        {
                            existingRule.Clusters.Add(dbCluster);
                        }
                    }
                    // When the new target is Nowhere this block is skipped and the cluster
                    // collection stays as loaded; only WhereToDeploy is written.
                    _dbcontext.Entry(existingRule).Collection(x => x.Clusters).IsModified = true;
                }
                
                changes.Add(new RuleChange { 
                    SignatureId = existingRule.SignatureId,
                    ChangesCorrelationId = changesCorrelationId,
                    SignatureRev = existingRule.SignatureRev,
                    ChangeType = RuleChangeType.RuleRevisionUpdated,
                    ChangedItem = RuleChangedItem.DeploymentSettings,
                    OldValue = oldValue,
                    NewValue = Utils.GetDeploymentSettingsAsString(input.WhereToDeploy, dbClusters),
                    CreatedBy = changedBy,
                    CreatedAt = updateTime
                });
            }

            _logger.LogDebug("setting the rule attributes");
            // The final list starts with every attribute produced by the parser; only user-added
            // attributes are taken from the input.
            var finalRuleAttr = new Collection<RuleAttribute>();
            foreach (var parsedRuleAttr in parsedRule.Data.Item2)
            {
                finalRuleAttr.Add(parsedRuleAttr);
            }
            foreach (var attr in input.RuleAttributes.Where(attr => attr.Type == RuleAttributeType.UserAdded))
            {
                // A user-added attribute whose name is already in the list gets its value
                // overwritten instead of a second entry: input x=1 then x=2 leaves one x with
                // value 2.
                var found = finalRuleAttr.Where(x => x.Type == RuleAttributeType.UserAdded && x.Name == attr.Name)
                    .FirstOrDefault();
                if (found != null)
                {
                    found.Value = attr.Value;
                    continue;
                }
                finalRuleAttr.Add(attr);
            }
            
            // Only user-added attributes are compared, and one Tags change covers the whole list,
            // however many attributes differ.
            var oldRuleAttributes = existingRule.RuleAttributes.Where(a => a.Type == RuleAttributeType.UserAdded).ToList();
            var newRuleAttributes = finalRuleAttr.Where(a => a.Type == RuleAttributeType.UserAdded).ToList();
            
            // If the user attributes lists are different, add a single change
            if (!Utils.RuleAttributeListsEqual(oldRuleAttributes, newRuleAttributes))
            {
                changes.Add(new RuleChange
                {
                    SignatureId = existingRule.SignatureId,
                    ChangesCorrelationId = changesCorrelationId,
                    SignatureRev = existingRule.SignatureRev,
                    ChangeType = RuleChangeType.RuleRevisionUpdated,
                    ChangedItem = RuleChangedItem.Tags,
                    OldValue = Utils.GetRuleAttributesAsString(oldRuleAttributes),
                    NewValue = Utils.GetRuleAttributesAsString(newRuleAttributes),
                    CreatedBy = changedBy,
                    CreatedAt = updateTime
                });
            }
            
            
            // first we remove all the attributes of this rule
            _logger.LogDebug("first we remove all the attributes of this rule");
            // Attributes are replaced rather than diffed: every existing row is marked for
            // deletion, then every row of the final list is added with its back-reference set to
            // this rule.
            foreach(var dto in existingRule.RuleAttributes)
                _dbcontext.Remove(dto);
            // then we add the attributes in the final list
            _logger.LogDebug("then we add the attributes in the final list");
            foreach (var elm in finalRuleAttr)
            {
                elm.IDSRule = existingRule;
                await _dbcontext.RuleAttributes.AddAsync(elm);
            }

            if (changes.Count > 0)
            {
                _logger.LogDebug("adding rule {Count} changes...", changes.Count);
                foreach (var change in changes)
                {
                    // Change rows were built with the SID and revision the rule had before the
                    // update; here all of them are re-tagged with the values now on the rule,
                    // which come from the parsed source.
                    change.SignatureId = existingRule.SignatureId;
                    change.SignatureRev = existingRule.SignatureRev;
                }
                await _dbcontext.RuleChanges.AddRangeAsync(changes);
            }
            else
            {
                _logger.LogDebug("No Rule changes recorded.");
            }
            
            // UpdatedAt is written even when no change rows were recorded, and it comes from a
            // second clock read, so it can differ slightly from the updateTime on the change rows.
            existingRule.UpdatedAt = _dateTimeProvider.UtcNow;
            _dbcontext.Entry(existingRule).Property(x => x.UpdatedAt).IsModified = true;
            
            _logger.LogDebug("save all changes to database");
            // The single save persists the field updates, the cluster links, the attribute
            // replacement and the change rows together.
            await _dbcontext.SaveChangesAsync();
            
            _logger.LogDebug("Exiting UpdateIDSRuleAsync successfully");
            return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
        }
        catch (Exception e)
        {
            // Only the message is logged as an error and the full exception goes to the debug log;
            // the caller receives a generic BackendError text.
            _logger.LogError("Error in UpdateIDSRuleAsync: {Msg}", e.Message);
            _logger.LogDebug(e.ToString());
            return new ServiceResponse<bool>(
                false,
                ResponseStatus.BackendError,
                "Unexpected error encountered while updating IDS Rule."
            );
        }
    }
}
