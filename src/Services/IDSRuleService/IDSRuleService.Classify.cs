/*
 * Classifies and stages a batch of parsed signatures against their stored revisions, then writes
 * everything with one save. One query, run through the database semaphore, loads every stored
 * revision whose SID appears in the batch, along with its attributes, sources, category and
 * deployment template. The loop compares each item with those in-memory rows and stages inserts
 * and property changes on the shared tracked DbContext. Rules and sources whose UpdatedAt must be
 * set are collected in two lists along the way. A second semaphore-guarded block stamps them all
 * with one time and calls SaveChangesAsync once, so nothing reaches the database before the loop
 * finishes.
 */
using BrameRix.Data;
using BrameRix.Helpers;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;

namespace BrameRix.Services.IDSRuleService;

public partial class IDSRuleService : IIDSRuleService
{
    /// <summary>
    /// Returns one (rule, status, message) tuple per input item, in input order. The three status
    /// strings are compared exactly and are case-sensitive, so a value such as "enabled" falls into
    /// the fallback branch. The response is built only after SaveChangesAsync completes; if the
    /// save throws, the exception leaves the method and no tuples are returned.
    /// </summary>
    private async Task<ServiceResponse<ICollection<(IDSRule rule, ResponseStatus status, string? testMessage)>>> ClassifyAndSaveRulesBatchAsync
        (ICollection<(IDSRule rule, ICollection<RuleAttribute> ruleAttribute)> rulesBatch,
         string statusForNewRule,
         string statusForNewRuleRev,
         string statusForCurrentRuleRev,
         bool importOldRuleRev,
         string idsRuleSourceName,
         DeploymentMode deploymentMode,
         IdsRuleDeploymentTemplate? deploymentTemplate,
         string changedBy)
    {
        // The SIDs are gathered first so that a single query, which EF Core translates to an IN
        // list, loads the stored rows for the whole batch instead of one query per rule.
        var rulesBatchSignatureIDs = rulesBatch.Select(x => x.rule.SignatureId).ToList();
        // The includes are needed because the branches below read RuleAttributes, RuleSources and
        // Category from these rows. The query is tracking, so property changes made to the loaded
        // rows later are picked up by SaveChangesAsync.
        var dbRulesBatch = await _resourceManager.ExecuteWithDatabaseSemaphoreAsync(async () =>
            await _dbcontext.IDSRules.Where(r => rulesBatchSignatureIDs.Contains(r.SignatureId))
                            .Include(r => r.RuleAttributes)
                            .Include(r => r.RuleSources)
                            .Include(r => r.Category)
                            .Include(r => r.DeploymentTemplate)
                            .ToListAsync(), $"QueryExistingRules-Batch{rulesBatch.Count}");

        // Results are appended in the same order as rulesBatch is walked.
        List<(IDSRule rule, ResponseStatus status, string? testMessage)> output = [];
        // A rule can be added to this list more than once, for example by both the source-code
        // update and the text-value update. It only receives the same UpdatedAt twice, so
        // duplicates are harmless.
        var timestampedRules = new List<IDSRule>();
        var timestampedSources = new List<RuleSource>();
        foreach (var ruleItem in rulesBatch)
        {
            // All stored revisions of this SID, taken from the preloaded rows rather than a new
            // query.
            var existingDbRules = dbRulesBatch.Where(r => r.SignatureId == ruleItem.rule.SignatureId).ToList();
            // No stored revision exists, so the item is inserted as a brand-new signature.
            if (!existingDbRules.Any())
            {
                // An unrecognised value, for example "Disabled", is logged as an error and the
                // rule falls back to Review.
                if (statusForNewRule == "Enabled")
                {
                    ruleItem.rule.Status = SignatureStatus.Enabled;
                }
                else if (statusForNewRule == "Review")
                {
                    ruleItem.rule.Status = SignatureStatus.Review;
                }
                else
                {
                    _logger.LogError("unknown statusForNewRules value {StatusForNewRule}, IDS Rule status set to: Review, rule: {Rule}",
                                         statusForNewRule, ruleItem.rule.SignatureSourceCode);
                    ruleItem.rule.Status = SignatureStatus.Review;
                }
                // DeploymentTemplateId is overwritten only for Custom mode with a template
                // supplied. In every other case it keeps whatever value the parsed rule already
                // carries.
                ruleItem.rule.DeploymentMode = deploymentMode;
                if (deploymentMode == DeploymentMode.Custom && deploymentTemplate != null)
                {
                    ruleItem.rule.DeploymentTemplateId = deploymentTemplate.Id;
                }
                // CreatedAt comes from the provider here, and UpdatedAt is set later in the save
                // block with a separate batch-wide time.
                ruleItem.rule.CreatedAt = _dateTimeProvider.UtcNow;
                timestampedRules.Add(ruleItem.rule);
                await _dbcontext.IDSRules.AddAsync(ruleItem.rule);

                // New attribute entities are created and linked through the IDSRule navigation, so
                // EF fills the foreign key once the new rule has its key. The parsed attribute
                // objects themselves are never added to the context.
                foreach (var attr in ruleItem.ruleAttribute)
                {
                    await _dbcontext.RuleAttributes.AddAsync(new RuleAttribute
                    {
                        Type = attr.Type,
                        Name = attr.Name,
                        Value = attr.Value,
                        IDSRule = ruleItem.rule // Direct reference
                    });
                }
                // The helper also registers the source in timestampedSources, so it gets UpdatedAt
                // at save time.
                await _dbcontext.RuleSources.AddAsync(NewTimestampedRuleSource(ruleItem.rule, idsRuleSourceName, timestampedSources));
                // Each history record gets its own time-ordered version 7 GUID. Only the
                // new-revision branch shares one correlation id between two records.
                await _dbcontext.RuleChanges.AddAsync(new RuleChange
                {
                    SignatureId = ruleItem.rule.SignatureId,
                    ChangesCorrelationId = Guid.CreateVersion7(),
                    SignatureRev = ruleItem.rule.SignatureRev,
                    ChangeType = RuleChangeType.NewRuleAdded,
                    ChangedItem = RuleChangedItem.RuleOrRevisionAddedOrDeleted,
                    OldValue = null,
                    NewValue = ruleItem.rule.SignatureSourceCode,
                    CreatedBy = changedBy,
                    CreatedAt = _dateTimeProvider.UtcNow
                });
                output.Add((ruleItem.rule, ResponseStatus.RuleAdded, null));
            }
            else
            {
                // Same SID and same revision: the stored row is refreshed in place and nothing is
                // inserted.
                var dbRuleWithSameSidAndRev = existingDbRules.Find(r => r.SignatureId == ruleItem.rule.SignatureId && r.SignatureRev == ruleItem.rule.SignatureRev);
                if (dbRuleWithSameSidAndRev != null)
                {
                    // The text differs even though the revision number is the same. The stored
                    // text is overwritten, the property is flagged as modified, and the old and
                    // new text are recorded in history.
                    if (dbRuleWithSameSidAndRev.SignatureSourceCode != ruleItem.rule.SignatureSourceCode)
                    {
                        var oldSourceCode = dbRuleWithSameSidAndRev.SignatureSourceCode;
                        dbRuleWithSameSidAndRev.SignatureSourceCode = ruleItem.rule.SignatureSourceCode;
                        timestampedRules.Add(dbRuleWithSameSidAndRev);
                        _dbcontext.Entry(dbRuleWithSameSidAndRev).Property(x => x.SignatureSourceCode).IsModified = true;

                        await _dbcontext.RuleChanges.AddAsync(new RuleChange
                        {
                            SignatureId = ruleItem.rule.SignatureId,
                            ChangesCorrelationId = Guid.CreateVersion7(),
                            SignatureRev = ruleItem.rule.SignatureRev,
                            ChangeType = RuleChangeType.RuleRevisionUpdated,
                            ChangedItem = RuleChangedItem.SourceCode,
                            OldValue = oldSourceCode,
                            NewValue = ruleItem.rule.SignatureSourceCode,
                            CreatedBy = changedBy,
                            CreatedAt = _dateTimeProvider.UtcNow
                        });
                    }
                    // Both helpers always run, and neither result short-circuits the other. If
                    // either one changed something, the rule is queued for an UpdatedAt stamp.
                    var textValuesChanged = UpdateStoredRuleTextValuesFromParsedRule(dbRuleWithSameSidAndRev, ruleItem.rule);
                    var textDerivedAttributesChanged = await ReplaceStoredTextDerivedAttributesWithParsedOnesAsync(dbRuleWithSameSidAndRev, ruleItem.ruleAttribute);
                    if (textValuesChanged || textDerivedAttributesChanged)
                    {
                        timestampedRules.Add(dbRuleWithSameSidAndRev);
                    }

                    // The first source with the importing source's name is looked up. If one
                    // exists, only its UpdatedAt is refreshed and no history is written.
                    var matchingSrcs = dbRuleWithSameSidAndRev.RuleSources.FirstOrDefault(rs => rs.Name == idsRuleSourceName);
                    if (matchingSrcs != null)
                    {
                        timestampedSources.Add(matchingSrcs);
                    }
                    else
                    {
                        // The old list is captured before AddAsync. Because the new source
                        // references this tracked rule, EF relationship fix-up adds it to
                        // RuleSources, so the next line sees it. For example, "A,B" becomes
                        // "A,B,C" when importing from C.
                        var oldSourcesAsString = string.Join(",", dbRuleWithSameSidAndRev.RuleSources.Select(s => s.Name));
                        await _dbcontext.RuleSources.AddAsync(NewTimestampedRuleSource(dbRuleWithSameSidAndRev, idsRuleSourceName, timestampedSources));
                        var newSourcesAsString = string.Join(",", dbRuleWithSameSidAndRev.RuleSources.Select(s => s.Name));
                        await _dbcontext.RuleChanges.AddAsync(new RuleChange
                        {
                            SignatureId = ruleItem.rule.SignatureId,
                            ChangesCorrelationId = Guid.CreateVersion7(),
                            SignatureRev = ruleItem.rule.SignatureRev,
                            ChangeType = RuleChangeType.RuleRevisionUpdated,
                            ChangedItem = RuleChangedItem.RuleSources,
                            OldValue = oldSourcesAsString,
                            NewValue = newSourcesAsString,
                            CreatedBy = changedBy,
                            CreatedAt = _dateTimeProvider.UtcNow
                        });

                    }
                    // Reported as skipped even when text, attributes or sources were updated
                    // above.
                    output.Add((ruleItem.rule, ResponseStatus.RuleSkipped, "same SID and Revision already exist."));
                }
                else
                {
                    //find latest Rule Rev.
                    var latestDbRuleRev = existingDbRules.OrderByDescending(r => r.SignatureRev).First();
                    // existingDbRules is non-empty in this branch, so the First above always finds
                    // a row. For example, with stored revisions 3 and 5, an incoming 6 takes this
                    // branch. An incoming 4 goes to the old-revision branches, and an incoming 5
                    // would already have matched the same-revision case.
                    if (ruleItem.rule.SignatureRev > latestDbRuleRev.SignatureRev)
                    {
                        // KeepCurrentStatus copies the latest revision's status before that row is
                        // changed further down, so the new revision inherits the pre-expiry
                        // status.
                        if (statusForNewRuleRev == "KeepCurrentStatus")
                        {
                            ruleItem.rule.Status = latestDbRuleRev.Status;
                        }
                        else if (statusForNewRuleRev == "Enabled")
                        {
                            ruleItem.rule.Status = SignatureStatus.Enabled;
                        }
                        else if (statusForNewRuleRev == "Review")
                        {
                            ruleItem.rule.Status = SignatureStatus.Review;
                        }
                        else
                        {
                            ruleItem.rule.Status = SignatureStatus.Review;
                            _logger.LogWarning("Unknown statusForNewRuleRev, new rule revision assigned review status, observed status: {StatusForNewRuleRev}, rule: {Code}"
                                                                , statusForNewRuleRev, ruleItem.rule.SignatureSourceCode);
                        }

                        // Category and Software are carried forward only when the stored revision
                        // has them; otherwise the parsed values stay. The four overrides are
                        // copied unconditionally, including null.
                        if (latestDbRuleRev.Category != null)
                        {
                            ruleItem.rule.Category = latestDbRuleRev.Category; //user may have changed the category by overwriting the fetched category
                        }

                        ruleItem.rule.SignatureActionOverride = latestDbRuleRev.SignatureActionOverride; //keep user changes
                        ruleItem.rule.SignaturePriorityOverride = latestDbRuleRev.SignaturePriorityOverride; //keep user changes
                        ruleItem.rule.SignatureTargetOverride = latestDbRuleRev.SignatureTargetOverride; //keep user changes
                        ruleItem.rule.SignatureThresholdOverride = latestDbRuleRev.SignatureThresholdOverride; //keep user changes
                        if (latestDbRuleRev.Software != null)
                        {
                            ruleItem.rule.Software = latestDbRuleRev.Software;
                        }
                        // Attributes are built as the parsed ones first, then the latest
                        // revision's UserAdded attributes in Id order. Attributes of other types
                        // on the old revision are not carried forward.
                        var finalAttrsList = new Collection<RuleAttribute>();
                        foreach (var attr in ruleItem.ruleAttribute)
                        {
                            finalAttrsList.Add(new RuleAttribute
                            {
                                Type = attr.Type,
                                Name = attr.Name,
                                Value = attr.Value,
                                IDSRule = ruleItem.rule // Direct reference
                            });
                        }
                        foreach (var userAddedAttr in latestDbRuleRev.RuleAttributes.Where(a => a.Type == RuleAttributeType.UserAdded).OrderBy(a => a.Id))
                        {
                            finalAttrsList.Add(new RuleAttribute
                            {
                                Type = userAddedAttr.Type,
                                Name = userAddedAttr.Name,
                                Value = userAddedAttr.Value,
                                IDSRule = ruleItem.rule // Direct reference
                            });
                        }

                        // The new revision gets only the importing source, not the sources
                        // recorded on earlier revisions.
                        await _dbcontext.RuleSources.AddAsync(NewTimestampedRuleSource(ruleItem.rule, idsRuleSourceName, timestampedSources));

                        // In this branch, the deploymentMode and deploymentTemplate parameters are
                        // not used; mode and template come from the previous revision.
                        ruleItem.rule.DeploymentMode = latestDbRuleRev.DeploymentMode; //keep custom template as is
                        ruleItem.rule.DeploymentTemplateId = latestDbRuleRev.DeploymentTemplateId; //keep custom template as is
                        ruleItem.rule.CreatedAt = _dateTimeProvider.UtcNow;
                        timestampedRules.Add(ruleItem.rule);
                        await _dbcontext.IDSRules.AddAsync(ruleItem.rule);
                        foreach (var attr in finalAttrsList)
                        {
                            await _dbcontext.RuleAttributes.AddAsync(attr);
                        }

                        // One correlation id links the new-revision record with the status change
                        // of the previous revision logged below.
                        var changesCorrelationId = Guid.CreateVersion7();
                        await _dbcontext.RuleChanges.AddAsync(new RuleChange
                        {
                            SignatureId = ruleItem.rule.SignatureId,
                            ChangesCorrelationId = changesCorrelationId,
                            SignatureRev = ruleItem.rule.SignatureRev,
                            ChangeType = RuleChangeType.NewRuleRevisionAdded,
                            ChangedItem = RuleChangedItem.RuleOrRevisionAddedOrDeleted,
                            OldValue = latestDbRuleRev.SignatureSourceCode,
                            NewValue = ruleItem.rule.SignatureSourceCode,
                            CreatedBy = changedBy,
                            CreatedAt = _dateTimeProvider.UtcNow
                        });



                        _dbcontext.Attach(latestDbRuleRev);
                        // The string form is captured before the change, so it serves as the old
                        // value in both the warning and the history record.
                        var currentStatus = latestDbRuleRev.Status.GetSignatureStatusAsString();
                        // Only Expired and Enabled are recognised for the previous revision. Any
                        // other value, including Review, expires it and logs a warning.
                        if (statusForCurrentRuleRev == "Expired")
                        {
                            latestDbRuleRev.Status = SignatureStatus.Expired;
                        }
                        else if (statusForCurrentRuleRev == "Enabled")
                        {
                            latestDbRuleRev.Status = SignatureStatus.Enabled;
                        }
                        else
                        {
                            latestDbRuleRev.Status = SignatureStatus.Expired;
                            _logger.LogWarning("Unknown StatusForCurrentRuleRev: {StatusForCurrentRuleRev}, Current Rule Revision status is updated from {CurrentStatus} to: Expired, rule: {Code}"
                                                                    , statusForCurrentRuleRev, currentStatus, ruleItem.rule.SignatureSourceCode);
                        }

                        timestampedRules.Add(latestDbRuleRev);
                        // Status is flagged explicitly so the update is included in the save.
                        _dbcontext.Entry(latestDbRuleRev).Property(x => x.Status).IsModified = true;
                        await _dbcontext.RuleChanges.AddAsync(new RuleChange
                        {
                            SignatureId = latestDbRuleRev.SignatureId,
                            ChangesCorrelationId = changesCorrelationId,
                            SignatureRev = latestDbRuleRev.SignatureRev,
                            ChangeType = RuleChangeType.RuleRevisionUpdated,
                            ChangedItem = RuleChangedItem.Status,
                            OldValue = currentStatus,
                            NewValue = latestDbRuleRev.Status.GetSignatureStatusAsString(),
                            CreatedBy = changedBy,
                            CreatedAt = _dateTimeProvider.UtcNow
                        });

                        output.Add((ruleItem.rule, ResponseStatus.NewRuleRevAdded, null));
                    }
                    else if (importOldRuleRev)
                    {
                        // An older revision is always stored as Expired, whatever statusForNewRule
                        // says. Its deployment settings come from the parameters, as for a new
                        // rule.
                        ruleItem.rule.Status = SignatureStatus.Expired;
                        await _dbcontext.RuleSources.AddAsync(NewTimestampedRuleSource(ruleItem.rule, idsRuleSourceName, timestampedSources));
                        ruleItem.rule.DeploymentMode = deploymentMode;
                        if (deploymentMode == DeploymentMode.Custom && deploymentTemplate != null)
                        {
                            ruleItem.rule.DeploymentTemplateId = deploymentTemplate.Id;
                        }
                        ruleItem.rule.CreatedAt = _dateTimeProvider.UtcNow;
                        timestampedRules.Add(ruleItem.rule);
                        await _dbcontext.IDSRules.AddAsync(ruleItem.rule);
                        foreach (var attr in ruleItem.ruleAttribute)
                        {
                            await _dbcontext.RuleAttributes.AddAsync(new RuleAttribute
                            {
                                Type = attr.Type,
                                Name = attr.Name,
                                Value = attr.Value,
                                IDSRule = ruleItem.rule // Direct reference
                            });
                        }

                        await _dbcontext.RuleChanges.AddAsync(new RuleChange
                        {
                            SignatureId = ruleItem.rule.SignatureId,
                            ChangesCorrelationId = Guid.CreateVersion7(),
                            SignatureRev = ruleItem.rule.SignatureRev,
                            ChangeType = RuleChangeType.OldRuleRevisionAdded,
                            ChangedItem = RuleChangedItem.RuleOrRevisionAddedOrDeleted,
                            OldValue = null,
                            NewValue = ruleItem.rule.SignatureSourceCode,
                            CreatedBy = changedBy,
                            CreatedAt = _dateTimeProvider.UtcNow
                        });
                        output.Add((ruleItem.rule, ResponseStatus.OldRuleRevAdded, null));
                    }
                    else
                    {
                        // Older revision with importOldRuleRev false: nothing is staged for this
                        // item.
                        output.Add((ruleItem.rule, ResponseStatus.RuleSkipped, "Rule Skipped, Old Revision."));
                    }
                }
            }
        }
        // All staged work is written inside the semaphore, so no other guarded database work
        // interleaves with the save.
        await _resourceManager.ExecuteWithDatabaseSemaphoreAsync(async () =>
        {
            _logger.LogDebug("saving changes to database for batch of {Count} rules", rulesBatch.Count);
            // One timestamp is shared by every rule and source touched in the batch, so they all
            // carry the same UpdatedAt.
            var updatedAt = _dateTimeProvider.UtcNow;
            foreach (var r in timestampedRules)
            {
                r.UpdatedAt = updatedAt;
                _dbcontext.Entry(r).Property(x => x.UpdatedAt).IsModified = true;
            }
            foreach (var s in timestampedSources)
            {
                s.UpdatedAt = updatedAt;
                _dbcontext.Entry(s).Property(x => x.UpdatedAt).IsModified = true;
            }

            // A single SaveChangesAsync writes all inserts, updates, deletions and history records
            // staged for the batch.
            await _dbcontext.SaveChangesAsync();
        }, $"SaveRuleBatch-{rulesBatch.Count}Rules");
        _logger.LogDebug("Exiting ClassifyAndSaveRulesBatchAsync successfully");

        return new ServiceResponse<ICollection<(IDSRule rule, ResponseStatus status, string? testMessage)>>(true, ResponseStatus.Ok, output);
    }

    /// <summary>
    /// Builds a source linked to the rule through the navigation and stamps CreatedAt. It records
    /// the source for the UpdatedAt stamp but does not add it to the context; every caller passes
    /// the result to AddAsync.
    /// </summary>
    private RuleSource NewTimestampedRuleSource(IDSRule rule, string sourceName, List<RuleSource> timestampedSources)
    {
        var ruleSource = new RuleSource
        {
            IDSRule = rule,
            Name = sourceName,
            CreatedAt = _dateTimeProvider.UtcNow
        };
        timestampedSources.Add(ruleSource);
        return ruleSource;
    }

    /// <summary>
    /// Compares six parsed text fields with the stored row, copying each differing value and
    /// flagging only that property as modified. It returns true if at least one field changed. The
    /// user override fields are not touched, so overrides survive a text refresh.
    /// </summary>
    private bool UpdateStoredRuleTextValuesFromParsedRule(IDSRule dbRule, IDSRule parsedRule)
    {
        var changed = false;

        if (dbRule.SignatureAction != parsedRule.SignatureAction)
        {
            dbRule.SignatureAction = parsedRule.SignatureAction;
            _dbcontext.Entry(dbRule).Property(x => x.SignatureAction).IsModified = true;
            changed = true;
        }
        if (dbRule.SignaturePriority != parsedRule.SignaturePriority)
        {
            dbRule.SignaturePriority = parsedRule.SignaturePriority;
            _dbcontext.Entry(dbRule).Property(x => x.SignaturePriority).IsModified = true;
            changed = true;
        }
        if (dbRule.SignatureTarget != parsedRule.SignatureTarget)
        {
            dbRule.SignatureTarget = parsedRule.SignatureTarget;
            _dbcontext.Entry(dbRule).Property(x => x.SignatureTarget).IsModified = true;
            changed = true;
        }
        // The threshold is compared with SignatureThreshold.KeywordComparer instead of !=, so that
        // comparer decides whether the two thresholds count as equal.
        if (!SignatureThreshold.KeywordComparer.Equals(dbRule.SignatureThreshold, parsedRule.SignatureThreshold))
        {
            dbRule.SignatureThreshold = parsedRule.SignatureThreshold;
            _dbcontext.Entry(dbRule).Property(x => x.SignatureThreshold).IsModified = true;
            changed = true;
        }
        if (dbRule.SignatureMessage != parsedRule.SignatureMessage)
        {
            dbRule.SignatureMessage = parsedRule.SignatureMessage;
            _dbcontext.Entry(dbRule).Property(x => x.SignatureMessage).IsModified = true;
            changed = true;
        }
        if (dbRule.SignatureClasstype != parsedRule.SignatureClasstype)
        {
            dbRule.SignatureClasstype = parsedRule.SignatureClasstype;
            _dbcontext.Entry(dbRule).Property(x => x.SignatureClasstype).IsModified = true;
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// If the stored and parsed text-derived attributes already match, nothing changes and the
    /// method returns false. Otherwise every stored attribute that IsTextDerivedAttribute accepts
    /// is deleted and the parsed ones are added as new rows. Attributes it rejects are left in
    /// place.
    /// </summary>
    private async Task<bool> ReplaceStoredTextDerivedAttributesWithParsedOnesAsync(IDSRule dbRule, ICollection<RuleAttribute> parsedAttrs)
    {
        if (HaveSameTextDerivedAttributes(dbRule.RuleAttributes, parsedAttrs))
        {
            return false;
        }

        // A null collection is treated as empty. The list is copied before the loop so that
        // removals cannot disturb the enumeration.
        foreach (var attr in (dbRule.RuleAttributes ?? [])
                        .Where(a => IsTextDerivedAttribute(a.Type))
                        .ToList())
        {
            _dbcontext.RuleAttributes.Remove(attr);
        }

        // Only parsed attributes of text-derived types are added; any other parsed attributes are
        // ignored here.
        foreach (var parsedAttr in parsedAttrs.Where(a => IsTextDerivedAttribute(a.Type)))
        {
            await _dbcontext.RuleAttributes.AddAsync(new RuleAttribute
            {
                Type = parsedAttr.Type,
                Name = parsedAttr.Name,
                Value = parsedAttr.Value,
                IDSRule = dbRule
            });
        }

        return true;
    }
}
