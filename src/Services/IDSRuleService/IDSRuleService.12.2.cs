/*
 * Imports a batch of parsed IDS rules, each paired with its parsed attributes, and decides per
 * rule whether it is a new SID, a repeat of a stored revision, a newer revision or an older one.
 * Every stored row for the batch's SIDs is read once up front without tracking. Each insert or
 * update is only staged on the EF Core context, so one SaveChangesAsync at the end writes the
 * whole batch. Both database round trips run through the resource manager's database semaphore.
 * Each staged change gets a RuleChange audit row, and the caller receives one (rule, status,
 * message) tuple per input item, in input order.
 */
using System.Collections.ObjectModel;
using BrameRix.Helpers;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BrameRix.Infrastructure.DateTimeProviders;

namespace BrameRix.Services.IDSRuleService;
/// <summary>
/// Service for handling IDS Rules
/// </summary>
public partial class IDSRuleService : IIDSRuleService
{
    /// <summary>
    /// The three status parameters are plain strings matched exactly. statusForNewRule takes
    /// "Enabled" or "Review", statusForNewRuleRev takes "KeepCurrentStatus", "Enabled" or "Review",
    /// and statusForCurrentRuleRev takes "Expired" or "Enabled". Any other value falls back to a
    /// default and is logged. deploymentMode and deploymentTemplate apply only to new SIDs and to
    /// imported older revisions, because newer revisions inherit deployment settings.
    /// idsRuleSourceName names the RuleSource row written for the rule, and changedBy goes into
    /// every audit row.
    /// </summary>
    public async Task<ServiceResponse<ICollection<(IDSRule, ResponseStatus, string?)>>> AddOrUpdateIdsRuleInDbAsync(ICollection<(IDSRule, ICollection<RuleAttribute>)> rulesBatch, string statusForNewRule, string statusForNewRuleRev, string statusForCurrentRuleRev, bool importOldRuleRev, DeploymentMode deploymentMode, BrameRixDeploymentTemplate? deploymentTemplate, string idsRuleSourceName, string changedBy)
    {
        // Any exception from the query, the staging calls or the final save ends here in the
        // catch. The caller then gets a failed response with no per-rule results.
        try
        {
            _logger.LogTraceIfDebugBuild("Running AddOrUpdateIdsRuleInDbAsync with Global ResourceManager control");

            // Get all rule SIDs for efficient batch query
            var rulesBatchSignatureIDs = rulesBatch.Select(x => x.Item1.SignatureId).ToList();

            // Query existing rules using the global pipeline to prevent database contention
            var existingRulesInDB = await _resourceManager.ExecuteWithDatabaseSemaphoreAsync(
                async () => await _dbcontext.IDSRules.Where(x => rulesBatchSignatureIDs.Contains(x.SignatureId))
                    .Include(x => x.RuleSources)
                    .Include(x => x.RuleAttributes)
                    .AsNoTracking()
                    .ToListAsync(),
                $"QueryExistingRules-Batch{rulesBatch.Count}");
            // Gets exactly one entry per input item on every branch below, so its order matches
            // the order of rulesBatch.
            var addedOrUpdatedRules = new List<(IDSRule, ResponseStatus, string?)>();

            foreach (var ruleItem in rulesBatch)
            {
                // Each item is a tuple: Item1 is the parsed rule entity, which may itself be
                // staged for insert, and Item2 holds its parsed attributes.
                _logger.LogTraceIfDebugBuild("working on rule with SID: {sid} ,Msg: {msg}, source code: {code}", ruleItem.Item1.SignatureId, ruleItem.Item1.SignatureMessage, ruleItem.Item1.SignatureSourceCode);

                // Collects every stored revision of this SID. The lookup uses the snapshot loaded
                // before the loop, so a rule staged earlier in this same batch is not seen here.
                // For example, two items carrying revisions 1 and 2 of an unknown SID both take
                // the new-rule path.
                var _rules = existingRulesInDB.Where(x => x.SignatureId == ruleItem.Item1.SignatureId).ToList();
                // No stored revision of this SID exists, so the incoming rule is inserted as a
                // brand-new rule.
                if (!_rules.Any())
                {
                    _logger.LogTraceIfDebugBuild("IDS Rule with SID: {sid} ,Msg: {msg} dose not exist in database", ruleItem.Item1.SignatureId, ruleItem.Item1.SignatureMessage);

                    // The match is case-sensitive. For example, "enabled" in lower case falls
                    // through to the else branch and gives Review plus an error log.
                    if (statusForNewRule == "Enabled")
                    {
                        ruleItem.Item1.Status = SignatureStatus.Enabled;
                        _logger.LogTraceIfDebugBuild("IDS Rule status set to: Enabled");
                    }
                    else if (statusForNewRule == "Review")
                    {
                        ruleItem.Item1.Status = SignatureStatus.Review;
                        _logger.LogTraceIfDebugBuild("IDS Rule status set to: Review");
                    }
                    else
                    {
                        _logger.LogError("unknown statusForNewRules value {StatusForNewRule}, IDS Rule status set to: Review, rule: {Rule}", statusForNewRule, ruleItem.Item1.SignatureSourceCode);
                        ruleItem.Item1.Status = SignatureStatus.Review;
                    }

                    // New SIDs take their deployment mode from the parameters. The template id is
                    // set only when the mode is Custom and a template was supplied. Custom with a
                    // null template leaves DeploymentTemplateId as the parsed rule carried it.
                    ruleItem.Item1.DeploymentMode = deploymentMode;
                    if (deploymentMode == DeploymentMode.Custom && deploymentTemplate != null)
                    {
                        ruleItem.Item1.DeploymentTemplateId = deploymentTemplate.Id;
                    }

                    // Both timestamps come from the injected provider, so they can be controlled
                    // independently of the system clock.
                    ruleItem.Item1.CreatedAt = _dateTimeProvider.UtcNow;
                    ruleItem.Item1.UpdatedAt = _dateTimeProvider.UtcNow;
                    _logger.LogTraceIfDebugBuild("adding rule to database sid (rev):{sid}({rev}), msg: {msg}", ruleItem.Item1.SignatureId, ruleItem.Item1.SignatureRev, ruleItem.Item1.SignatureMessage);

                    // Only stages the insert. Nothing reaches the database until the single save
                    // after the loop.
                    await _dbcontext.IDSRules.AddAsync(ruleItem.Item1);

                    // Update the attributes table
                    foreach (var attr in ruleItem.Item2)
                    {
                        // Builds fresh RuleAttribute objects that copy only Type, Name and Value.
                        // Each one is linked through the IDSRule navigation, so the foreign key is
                        // filled in when the batch is saved.
                        await _dbcontext.RuleAttributes.AddAsync(new RuleAttribute
                        {
                            Type = attr.Type,
                            Name = attr.Name,
                            Value = attr.Value,
                            IDSRule = ruleItem.Item1
                        });

                        _logger.LogTraceIfDebugBuild("added attribute with Name: {Name} ,Value: {val}", attr.Name, attr.Value);
                    }

                    // Insert a new entry in the Source table
                    _logger.LogTraceIfDebugBuild("Adding Rule Source");
                    // A new rule starts with exactly one source row, named after the import
                    // source.
                    await _dbcontext.RuleSources.AddAsync(new RuleSource
                    {
                        IDSRule = ruleItem.Item1,
                        Name = idsRuleSourceName,
                        CreatedAt = _dateTimeProvider.UtcNow,
                        UpdatedAt = _dateTimeProvider.UtcNow
                    });

                    // Track rule revision creation change
                    _logger.LogTraceIfDebugBuild("Adding a rule change for a newly added rule with SID: {SID} and Rev: {Rev}", ruleItem.Item1.SignatureId, ruleItem.Item1.SignatureRev);
                    // OldValue stays null because no earlier source code exists. The row gets its
                    // own new correlation id.
                    await _dbcontext.RuleChanges.AddAsync(new RuleChange
                    {
                        SignatureId = ruleItem.Item1.SignatureId,
                        ChangesCorrelationId = UuidExtensions.Uuid7.Guid(),
                        SignatureRev = ruleItem.Item1.SignatureRev,
                        ChangeType = RuleChangeType.NewRuleAdded,
                        ChangedItem = RuleChangedItem.RuleOrRevisionAddedOrDeleted,
                        OldValue = null,
                        NewValue = ruleItem.Item1.SignatureSourceCode,
                        CreatedBy = changedBy,
                        CreatedAt = _dateTimeProvider.UtcNow
                    });

                    // The continue skips the revision comparison below, which only applies to SIDs
                    // already stored.
                    addedOrUpdatedRules.Add(new(ruleItem.Item1, ResponseStatus.RuleAdded, null));
                    continue;
                }

                // Looks for a stored row with the exact same revision number as the incoming rule.
                var _existingRule = _rules.Find(x => x.SignatureRev == ruleItem.Item1.SignatureRev);
                // For the same SID and revision, only the source code and the source list can
                // change. The incoming attributes and status are not applied. The result is
                // RuleSkipped even when the source code was updated.
                if (_existingRule != null)
                {
                    // Check if rule source code has changed and update if needed
                    if (_existingRule.SignatureSourceCode != ruleItem.Item1.SignatureSourceCode)
                    {
                        _logger.LogTraceIfDebugBuild("Updating Rule Source Code From \"{Old}\" to \"{New}\"", _existingRule.SignatureSourceCode, ruleItem.Item1.SignatureSourceCode);
                        // The previous text is captured before the overwrite so the audit row can
                        // show old and new values.
                        var oldSourceCode = _existingRule.SignatureSourceCode;
                        _existingRule.SignatureSourceCode = ruleItem.Item1.SignatureSourceCode;
                        _existingRule.UpdatedAt = _dateTimeProvider.UtcNow;
                        // The stored entity was loaded with AsNoTracking, so the context is not
                        // watching it. The two changed properties are therefore flagged as
                        // modified explicitly for the save to pick them up.
                        _dbcontext.Entry(_existingRule).Property(x => x.SignatureSourceCode).IsModified = true;
                        _dbcontext.Entry(_existingRule).Property(x => x.UpdatedAt).IsModified = true;
                        
                        // Track rule source code change
                        _logger.LogTraceIfDebugBuild("Adding a rule change for an updated rule source code with SID: {SID} and Rev: {Rev}", ruleItem.Item1.SignatureId, ruleItem.Item1.SignatureRev);
                        await _dbcontext.RuleChanges.AddAsync(new RuleChange
                        {
                            SignatureId = ruleItem.Item1.SignatureId,
                            ChangesCorrelationId = UuidExtensions.Uuid7.Guid(),
                            SignatureRev = ruleItem.Item1.SignatureRev,
                            ChangeType = RuleChangeType.RuleRevisionUpdated,
                            ChangedItem = RuleChangedItem.SourceCode,
                            OldValue = oldSourceCode,
                            NewValue = ruleItem.Item1.SignatureSourceCode,
                            CreatedBy = changedBy,
                            CreatedAt = _dateTimeProvider.UtcNow
                        });
                    }

                    // Insert a new entry in the Source table (for the same SID and REV)
                    var existingSID_REV = _existingRule.RuleSources.FirstOrDefault(x => x.Name == idsRuleSourceName);
                    // This source already lists the rule, so only its UpdatedAt is refreshed and
                    // no audit row is written.
                    if (existingSID_REV != null)
                    {
                        _logger.LogTraceIfDebugBuild("Updating Rule Source UpdatedAt field");
                        existingSID_REV.UpdatedAt = _dateTimeProvider.UtcNow;
                        _dbcontext.Entry(existingSID_REV).Property(x => x.UpdatedAt).IsModified = true;
                    }
                    else
                    {
                        _logger.LogTraceIfDebugBuild("Adding Rule Source");
                        // Comma-joined source names before the change, for example "a,b". Together
                        // with the list built after the add, it forms the audit row's old and new
                        // values.
                        var ruleSourcesBeforeChange = string.Join(",", _existingRule.RuleSources.Select(s => s.Name));
                        await _dbcontext.RuleSources.AddAsync(new RuleSource
                        {
                            IDSRule = _existingRule,
                            Name = idsRuleSourceName,
                            CreatedAt = _dateTimeProvider.UtcNow,
                            UpdatedAt = _dateTimeProvider.UtcNow
                        });
                        // Built the same way as the before list, after the new source row has been
                        // staged against the stored rule.
                        var ruleSourcesAfterChange = string.Join(",", _existingRule.RuleSources.Select(s => s.Name));
                        
                        // Track rule source addition
                        _logger.LogTraceIfDebugBuild("Adding a rule change for a newly added rule source with SID: {SID} and Rev: {Rev}, Source: {Source}", ruleItem.Item1.SignatureId, ruleItem.Item1.SignatureRev, idsRuleSourceName);
                        await _dbcontext.RuleChanges.AddAsync(new RuleChange
                        {
                            SignatureId = ruleItem.Item1.SignatureId,
                            ChangesCorrelationId = UuidExtensions.Uuid7.Guid(),
                            SignatureRev = ruleItem.Item1.SignatureRev,
                            ChangeType = RuleChangeType.RuleRevisionUpdated,
                            ChangedItem = RuleChangedItem.RuleSources,
                            OldValue = ruleSourcesBeforeChange,
                            NewValue = ruleSourcesAfterChange,
                            CreatedBy = changedBy,
                            CreatedAt = _dateTimeProvider.UtcNow
                        });
                    }

                    _logger.LogTraceIfDebugBuild("Skipped adding rule (same SID & Rev exists in DB) sid (rev): {sid} ({rev}) ,msg: {msg}", ruleItem.Item1.SignatureId, ruleItem.Item1.SignatureRev, ruleItem.Item1.SignatureMessage);
                    // The message is returned to the caller alongside the RuleSkipped status.
                    addedOrUpdatedRules.Add(new(ruleItem.Item1, ResponseStatus.RuleSkipped, "same SID and Revision already exist."));
                }
                else
                {
                    // The SID is known, but no stored row has this revision number, so the rule is
                    // either newer than all stored revisions or counts as older.
                    _logger.LogTraceIfDebugBuild("Rule has existing SID ({sid}) but different Rev ({rev})", ruleItem.Item1.SignatureId, ruleItem.Item1.SignatureRev);
                    // First() cannot fail here because _rules was checked non-empty above. This
                    // picks the stored row with the largest revision.
                    var highestRevisionInDb = _rules.OrderByDescending(r => r.SignatureRev).First();
                    // Only a revision above the highest stored one counts as newer. With stored
                    // revisions 2 and 5, incoming 7 takes this branch, while incoming 3 or 1 goes
                    // to the older-revision branch, even though 3 lies between the stored ones.
                    if (ruleItem.Item1.SignatureRev > highestRevisionInDb.SignatureRev)
                    {
                        _logger.LogTraceIfDebugBuild("Rule Rev ({rev}) is newer than one in database", ruleItem.Item1.SignatureRev);

                        if (statusForNewRuleRev == "KeepCurrentStatus")
                        {
                            // KeepCurrentStatus carries over the status of the highest stored
                            // revision, so an enabled rule stays enabled and a rule in review
                            // stays in review.
                            ruleItem.Item1.Status = highestRevisionInDb.Status;
                            _logger.LogTraceIfDebugBuild("keeping rule status to the same status ({status}) of previous rule revision ({rev})", highestRevisionInDb.Status, highestRevisionInDb.SignatureRev);
                        }
                        else if (statusForNewRuleRev == "Enabled")
                        {
                            ruleItem.Item1.Status = SignatureStatus.Enabled;
                            _logger.LogTraceIfDebugBuild("Rule status set to: Enabled");
                        }
                        else if (statusForNewRuleRev == "Review")
                        {
                            ruleItem.Item1.Status = SignatureStatus.Review;
                            _logger.LogTraceIfDebugBuild("Rule status set to: Review");
                        }
                        else
                        {
                            // An unrecognised value falls back to Review, the same default as for
                            // new SIDs, but it is logged as a warning here rather than as an
                            // error.
                            ruleItem.Item1.Status = SignatureStatus.Review;
                            _logger.LogWarning("Unknown statusForNewRuleRev, new rule revision assigned review status, observed status: {StatusForNewRuleRev}, rule: {Code}", statusForNewRuleRev, ruleItem.Item1.SignatureSourceCode);
                        }

                        // Copy IDS Rule settings from the highest on (The new one does not have id)
                        if (highestRevisionInDb.Category != null)
                        {
                            // Each of the six settings in this block is copied only when the
                            // highest stored revision has a value, so a null there keeps whatever
                            // the parsed rule already carries.
                            _logger.LogTraceIfDebugBuild("Copying IDS Rule Category settings from previous rule with revision: {rev}", highestRevisionInDb.SignatureRev);
                            ruleItem.Item1.Category = highestRevisionInDb.Category;
                        }
                        if (highestRevisionInDb.SignatureAction != null)
                        {
                            _logger.LogTraceIfDebugBuild("Copying Signature Action settings from previous rule with revision: {rev}", highestRevisionInDb.SignatureRev);
                            ruleItem.Item1.SignatureAction = highestRevisionInDb.SignatureAction;
                        }
                        if (highestRevisionInDb.SignaturePriority != null)
                        {
                            _logger.LogTraceIfDebugBuild("Copying Signature Priority settings from previous rule with revision: {rev}", highestRevisionInDb.SignatureRev);
                            ruleItem.Item1.SignaturePriority = highestRevisionInDb.SignaturePriority;
                        }
                        if (highestRevisionInDb.SignatureTarget != null)
                        {
                            _logger.LogTraceIfDebugBuild("Copying Signature Target settings from previous rule with revision: {rev}", highestRevisionInDb.SignatureRev);
                            ruleItem.Item1.SignatureTarget = highestRevisionInDb.SignatureTarget;
                        }
                        if (highestRevisionInDb.SignatureThreshold != null)
                        {
                            _logger.LogTraceIfDebugBuild("Copying Signature Threshold settings from previous rule with revision: {rev}", highestRevisionInDb.SignatureRev);
                            ruleItem.Item1.SignatureThreshold = highestRevisionInDb.SignatureThreshold;
                        }
                        if (highestRevisionInDb.Software != null)
                        {
                            _logger.LogTraceIfDebugBuild("Copying Signature Software settings from previous rule with revision: {rev}", highestRevisionInDb.SignatureRev);
                            ruleItem.Item1.Software = highestRevisionInDb.Software;
                        }
                        _logger.LogTraceIfDebugBuild("Copying Old Attributes from previous rule with with revision: {rev}", highestRevisionInDb.SignatureRev);
                        // Collects the attributes for the new revision. It starts as copies of the
                        // highest revision's attributes, re-linked to the new rule, and the parsed
                        // attributes are merged into it below.
                        var attributes = new Collection<RuleAttribute>();
                        foreach (var attr in highestRevisionInDb.RuleAttributes)
                        {
                            attributes.Add(new RuleAttribute
                            {
                                Type = attr.Type,
                                Name = attr.Name,
                                Value = attr.Value,
                                IDSRule = ruleItem.Item1
                            });
                            _logger.LogTraceIfDebugBuild("Added Attribute with Name: {Name} ,Value: {val}", attr.Name, attr.Value);
                        }

                        // preserve the Source table entries
                        _logger.LogTraceIfDebugBuild("Adding Rule Source");
                        // The new revision gets a source row for the current import source only.
                        // Source names recorded on older revisions are not carried over.
                        await _dbcontext.RuleSources.AddAsync(new RuleSource
                        {
                            IDSRule = ruleItem.Item1,
                            Name = idsRuleSourceName,
                            CreatedAt = _dateTimeProvider.UtcNow,
                            UpdatedAt = _dateTimeProvider.UtcNow
                        });
                        // Update Attributes
                        _logger.LogTraceIfDebugBuild("Adding newly parsed attributes");
                        // Merges the parsed attributes into the collection, using Name plus Type
                        // as the key. A match overwrites the value of the first matching entry,
                        // and no match adds a new entry. For example, stored (T,"x",1) and parsed
                        // (T,"x",2) and (T,"y",3) give x=2 and y=3.
                        foreach (var attr in ruleItem.Item2)
                        {
                            var attribute = attributes.Where(ra => ra.Name == attr.Name && ra.Type == attr.Type);
                            if (!attribute.Any())
                            {
                                attributes.Add(new RuleAttribute
                                {
                                    Type = attr.Type,
                                    Name = attr.Name,
                                    Value = attr.Value,
                                    IDSRule = ruleItem.Item1
                                });
                                _logger.LogTraceIfDebugBuild("Added Attribute with Name: {Name} ,Value: {val}", attr.Name, attr.Value);
                            }
                            else
                            {
                                // First() is safe because Any() just confirmed a match. The change
                                // applies to the object held in the collection that is staged
                                // later.
                                attribute.First().Value = attr.Value;
                                _logger.LogTraceIfDebugBuild("Updated Attribute with Name: {Name} ,Value: {val}", attr.Name, attr.Value);
                            }
                        }

                        // Copy Deployment Settings
                        _logger.LogTraceIfDebugBuild("Copying deployment settings from previous rule with revision: {rev}", highestRevisionInDb.SignatureRev);
                        // The newer revision inherits the deployment mode and template from the
                        // highest stored revision, which overrides the deploymentMode and
                        // deploymentTemplate parameters on this path.
                        ruleItem.Item1.DeploymentMode = highestRevisionInDb.DeploymentMode;
                        ruleItem.Item1.DeploymentTemplateId = highestRevisionInDb.DeploymentTemplateId;

                        ruleItem.Item1.CreatedAt = _dateTimeProvider.UtcNow;
                        ruleItem.Item1.UpdatedAt = _dateTimeProvider.UtcNow;

                        _logger.LogTraceIfDebugBuild("Adding Rule to database");
                        // The new revision is added as a separate row. The stored revisions stay
                        // in the database.
                        await _dbcontext.IDSRules.AddAsync(ruleItem.Item1);

                        _logger.LogTraceIfDebugBuild("Adding Rule Attributes to database");
                        // Stages the merged attribute set, which is the copied stored attributes
                        // plus the new or overwritten parsed ones.
                        foreach (var attr in attributes)
                        {
                            await _dbcontext.RuleAttributes.AddAsync(attr);
                        }

                        _logger.LogTraceIfDebugBuild("Added rule to database sid (rev): {sid}({rev}), msg: {msg}", ruleItem.Item1.SignatureId, ruleItem.Item1.SignatureRev, ruleItem.Item1.SignatureMessage);

                        // Track rule revision creation change
                        _logger.LogTraceIfDebugBuild("Adding a rule change for a newly added rule revision: {Rev} for SID: {SID}", ruleItem.Item1.SignatureRev, ruleItem.Item1.SignatureId);
                        // One correlation id is shared by the new-revision audit row and the
                        // status-change row of the previous revision, so both changes can be tied
                        // together.
                        var correlationId = UuidExtensions.Uuid7.Guid();
                        await _dbcontext.RuleChanges.AddAsync(new RuleChange
                        {
                            SignatureId = ruleItem.Item1.SignatureId,
                            ChangesCorrelationId = correlationId,
                            SignatureRev = ruleItem.Item1.SignatureRev,
                            ChangeType = RuleChangeType.NewRuleRevisionAdded,
                            ChangedItem = RuleChangedItem.RuleOrRevisionAddedOrDeleted,
                            OldValue = highestRevisionInDb.SignatureSourceCode,
                            NewValue = ruleItem.Item1.SignatureSourceCode,
                            CreatedBy = changedBy,
                            CreatedAt = _dateTimeProvider.UtcNow,
                        });

                        _logger.LogTraceIfDebugBuild("Updating current rule (sid: {SID}) revision ({Rev}) status", highestRevisionInDb.SignatureId, highestRevisionInDb.SignatureRev);
                        // Update old revision status using EF context
                        _dbcontext.Attach(highestRevisionInDb);
                        // Captured before any change, so it becomes the OldValue of the status
                        // audit row.
                        var priorStatus = Utils.GetSignatureStatusAsString(highestRevisionInDb.Status);
                        // Only "Expired" and "Enabled" are recognised. Any other value also
                        // expires the previous revision and logs a warning, so that revision stays
                        // enabled only when "Enabled" is passed explicitly.
                        if (statusForCurrentRuleRev == "Expired")
                        {
                            highestRevisionInDb.Status = SignatureStatus.Expired;
                            _logger.LogTraceIfDebugBuild("Current Rule Revision status is updated from {CurrentStatus} to: Expired", priorStatus);
                        }
                        else if (statusForCurrentRuleRev == "Enabled")
                        {
                            highestRevisionInDb.Status = SignatureStatus.Enabled;
                            _logger.LogTraceIfDebugBuild("Current Rule Revision status is updated from {CurrentStatus} to: Enabled", priorStatus);
                        }
                        else
                        {
                            highestRevisionInDb.Status = SignatureStatus.Expired;
                            _logger.LogWarning("Unknown StatusForCurrentRuleRev: {StatusForCurrentRuleRev}, Current Rule Revision status is updated from {CurrentStatus} to: Expired, rule: {Code}", statusForCurrentRuleRev, priorStatus, ruleItem.Item1.SignatureSourceCode);
                        }
                        highestRevisionInDb.UpdatedAt = _dateTimeProvider.UtcNow;
                        // Flags exactly the two changed properties so they are written for the
                        // previous revision.
                        _dbcontext.Entry(highestRevisionInDb).Property(x => x.Status).IsModified = true;
                        _dbcontext.Entry(highestRevisionInDb).Property(x => x.UpdatedAt).IsModified = true;

                        // Track the status change for the old revision
                        _logger.LogTraceIfDebugBuild("Adding a rule change for a the old revision: {Rev} for SID: {SID}", highestRevisionInDb.SignatureRev, highestRevisionInDb.SignatureId);
                        // Records the old-to-new status of the previous revision under the shared
                        // correlation id.
                        await _dbcontext.RuleChanges.AddAsync(new RuleChange
                        {
                            SignatureId = highestRevisionInDb.SignatureId,
                            ChangesCorrelationId = correlationId,
                            SignatureRev = highestRevisionInDb.SignatureRev,
                            ChangeType = RuleChangeType.RuleRevisionUpdated,
                            ChangedItem = RuleChangedItem.Status,
                            OldValue = priorStatus,
                            NewValue = Utils.GetSignatureStatusAsString(highestRevisionInDb.Status),
                            CreatedBy = changedBy,
                            CreatedAt = _dateTimeProvider.UtcNow,
                        });

                        // The result carries the inserted entity, so its generated key is
                        // available to the caller after the save.
                        addedOrUpdatedRules.Add(new(ruleItem.Item1, ResponseStatus.NewRuleRevAdded, null));
                    }
                    else
                    {
                        // This covers every revision that neither matches a stored one nor exceeds
                        // the highest, including revisions between stored ones.
                        _logger.LogTraceIfDebugBuild("Rule has existing SID ({sid}) and older revision ({rev}) than the one we currently have.", ruleItem.Item1.SignatureId, ruleItem.Item1.SignatureRev);
                        if (importOldRuleRev)
                        {
                            // An imported older revision is always stored as Expired, whatever the
                            // status parameters say, and the stored revisions keep their status.
                            _logger.LogTraceIfDebugBuild("ImportOldRuleRev is set to {importOldRuleRev} so we are importing this old rule", importOldRuleRev);
                            // Import this old revision
                            ruleItem.Item1.Status = SignatureStatus.Expired;
                            _logger.LogTraceIfDebugBuild("imported old rule revisions status set to: Expired");

                            // Preserve the Source table entries
                            _logger.LogTraceIfDebugBuild("Adding Rule Source");
                            // The imported revision gets its own source row under the current
                            // source name.
                            await _dbcontext.RuleSources.AddAsync(new RuleSource
                            {
                                IDSRule = ruleItem.Item1,
                                Name = idsRuleSourceName,
                                CreatedAt = _dateTimeProvider.UtcNow,
                                UpdatedAt = _dateTimeProvider.UtcNow
                            });

                            // Unlike the newer-revision path, deployment settings come from the
                            // parameters, the same way as for a new SID.
                            ruleItem.Item1.DeploymentMode = deploymentMode;
                            if (deploymentMode == DeploymentMode.Custom && deploymentTemplate != null)
                            {
                                ruleItem.Item1.DeploymentTemplateId = deploymentTemplate.Id;
                            }

                            ruleItem.Item1.CreatedAt = _dateTimeProvider.UtcNow;
                            ruleItem.Item1.UpdatedAt = _dateTimeProvider.UtcNow;
                            _logger.LogTraceIfDebugBuild("Adding Old Rule to database sid (rev):{sid} ({rev}) ,msg: {msg}", ruleItem.Item1.SignatureId, ruleItem.Item1.SignatureRev, ruleItem.Item1.SignatureMessage);

                            // Add the rule
                            await _dbcontext.IDSRules.AddAsync(ruleItem.Item1);

                            // Track the rule change for old revision import
                            _logger.LogTraceIfDebugBuild("Adding a rule change for adding an old revision: {Rev} for rule: {SID}", highestRevisionInDb.SignatureRev, highestRevisionInDb.SignatureId);
                            // OldValue is null and the row gets its own new correlation id,
                            // because no stored row is changed by this import.
                            await _dbcontext.RuleChanges.AddAsync(new RuleChange
                            {
                                SignatureId = ruleItem.Item1.SignatureId,
                                ChangesCorrelationId = UuidExtensions.Uuid7.Guid(),
                                SignatureRev = ruleItem.Item1.SignatureRev,
                                ChangeType = RuleChangeType.OldRuleRevisionAdded,
                                ChangedItem = RuleChangedItem.RuleOrRevisionAddedOrDeleted,
                                OldValue = null,
                                NewValue = ruleItem.Item1.SignatureSourceCode,
                                CreatedBy = changedBy,
                                CreatedAt = _dateTimeProvider.UtcNow
                            });

                            // Only the rule, its source row and the audit row are staged on this
                            // path. The attributes in ruleItem.Item2 are not.
                            addedOrUpdatedRules.Add(new(ruleItem.Item1, ResponseStatus.OldRuleRevAdded, null));
                        }
                        else
                        {
                            _logger.LogTraceIfDebugBuild("Skipped adding rule (older revision) sid (rev): {sid}({rev}), msg: {msg}", ruleItem.Item1.SignatureId, ruleItem.Item1.SignatureRev, ruleItem.Item1.SignatureMessage);
                            // Nothing is staged for a skipped older revision. Only the result
                            // tuple records it.
                            addedOrUpdatedRules.Add(new(ruleItem.Item1, ResponseStatus.RuleSkipped, "Rule Skipped, Old Revision."));
                        }
                    }
                }
            }

            // Save all changes using the global pipeline to prevent database contention
            await _resourceManager.ExecuteWithDatabaseSemaphoreAsync(
                async () => await _dbcontext.SaveChangesAsync(),
                $"SaveRuleBatch-{rulesBatch.Count}Rules");
            // Reached only after the single semaphore-guarded SaveChangesAsync has written every
            // row staged for the batch.
            _logger.LogDebug("Exiting AddOrUpdateIdsRuleInDbAsync successfully");

            // Success means the batch was saved, and each tuple tells the caller what happened to
            // its own rule. An empty batch runs both semaphore-guarded calls with no rules and
            // returns Ok with an empty collection.
            return new ServiceResponse<ICollection<(IDSRule, ResponseStatus, string?)>>(true, ResponseStatus.Ok, addedOrUpdatedRules);
        }
        catch (Exception ex)
        {
            // Logs the exception once with its message and again in full at debug level.
            _logger.LogError(ex, "Error in AddOrUpdateIdsRuleInDbAsync: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString());
            // The caller gets BackendError with a generic message and no per-rule results. The
            // exception details appear only in the log.
            return new ServiceResponse<ICollection<(IDSRule, ResponseStatus, string?)>>(false, ResponseStatus.BackendError, "Unexpected error encountered while adding rule to Database.");
        }
    }
}
