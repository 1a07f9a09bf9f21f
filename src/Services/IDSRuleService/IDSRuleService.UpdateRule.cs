/*
 * Applies a staff edit to one stored IDS rule and queues an audit entry for each kind of change it
 * finds. The method loads the rule with its category, attributes, sources and deployment template.
 * It rejects the edit early if the category or template cannot be found, the signature text fails
 * to parse, another rule holds the same SID and revision, or enabling the rule would clash with
 * another enabled revision. Only after every check passes does it copy parsed values and override
 * settings onto the tracked entity, rebuild its attribute rows and queue RuleChange records that
 * share one correlation Id and timestamp. A single SaveChangesAsync then writes the rule,
 * attributes and change log together, so an edit rejected by a check writes nothing.
 */
using Amazon.NetworkFirewall.Model;
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.Extensions.DtoMapping;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using Microsoft.EntityFrameworkCore;
using System.Collections.ObjectModel;

namespace BrameRix.Services.IDSRuleService
{
    public partial class IDSRuleService : IIDSRuleService
    {
        /// <summary>
        /// Updates the rule, and if anything has changed (metadata, name, enabled state) 
        /// a RuleChange entry is recorded for audit & monitoring
        /// </summary>
        public async Task<ServiceResponse<bool>> UpdateIDSRuleAsync(long ruleId, UpdateIDSRuleInputDto input, string changedBy)
        {
            // Any exception from the queries, the parser or the save is caught below and turned
            // into a BackendError response instead of being thrown to the caller.
            try
            {
                // The Include calls below load the related rows in the same query, so the
                // comparisons and the attribute removal further down work on data the context
                // already tracks.
                _logger.LogDebug("Running UpdateIDSRuleAsync with ruleId: {Id} ,input: {Input}", ruleId, input);
                //get all the fields we need
                IDSRule? IDSRule = await _dbcontext.IDSRules
                    .Include(r => r.Category )
                    .Include(r => r.RuleAttributes)
                    .Include(r => r.RuleSources)
                    .Include(r => r.DeploymentTemplate)
                    .FirstOrDefaultAsync(r => r.Id == ruleId);
                //check if the rule exist
                if (IDSRule == null)
                {
                    _logger.LogDebug("Rule with Id: {Id} not found", ruleId);
                    // A missing rule ends the call with NotFound before any other lookup runs.
                    return new(false, ResponseStatus.NotFound, $"Rule with Id: {ruleId} not found");
                }

                //if the category change get the category
                Category? category = null;
                // Only an input category with an Id is looked up; when the input has none,
                // category stays null and the category step below treats null as the new value.
                if (input.Category?.Id != null)
                {
                    // FindAsync returns the instance the context already tracks when the rule's
                    // included Category has this key, which lets the reference comparison further
                    // down see an unchanged category as the same object.
                    category = await _dbcontext.Categories.FindAsync([input.Category.Id]);
                    if (category == null)
                    {
                        _logger.LogDebug("Category with Id: {Id} not found", input.Category.Id);
                        return new(false, ResponseStatus.NotFound, $"Category with Id: {input.Category.Id} not found");
                    }
                }
                //if deployment mode is set to custom, there must be a template selected
                IdsRuleDeploymentTemplate? deploymentTemplate = null;
                // A template is required and checked only in Custom mode; for any other mode
                // deploymentTemplate stays null and any template in the input is ignored.
                if (input.DeploymentMode == DeploymentMode.Custom)
                {
                    if (input.DeploymentTemplate?.Id == null)
                    {
                        _logger.LogDebug("DeploymentTemplate is required when DeploymentMode is Custom");
                        return new(false, ResponseStatus.BadRequest, "Please select a deployment template.");
                    }
                    deploymentTemplate = await _dbcontext.IdsRuleDeploymentTemplates.FindAsync([input.DeploymentTemplate.Id]);
                    if (deploymentTemplate == null)
                    {
                        _logger.LogDebug("Deployment template with ID {TemplateId} was not found", input.DeploymentTemplate.Id);
                        return new(false, ResponseStatus.NotFound, $"Deployment template with ID {input.DeploymentTemplate.Id} was not found");
                    }
                }
                //validate the user input rule
                var parsedRule = ParseIDSRule(input.SignatureSourceCode, false);
                // ParseIDSRule returns the parsed rule in Data.Item1 and its attributes in
                // Data.Item2; both are used below, so a failed parse must stop here before Data is
                // read.
                if (!parsedRule.Success)
                {
                    _logger.LogDebug("IDS Rule parsing error: {Msg}", parsedRule.ErrorSummary);
                    return new(false, ResponseStatus.ParseError, $"IDS Rule parsing error: {parsedRule.ErrorSummary}");
                }
                //verify that the sid and rev are unique (excluding this rule?!)
                IDSRule? rule = await _dbcontext.IDSRules.AsNoTracking()
                    .Where(r => r.Id != ruleId)
                    .Where(r => r.SignatureId == parsedRule.Data.Item1.SignatureId)
                    .Where(r => r.SignatureRev == parsedRule.Data.Item1.SignatureRev)
                    .FirstOrDefaultAsync();
                // The lookup above skips this rule's own row, so saving an edit that keeps the
                // same SID and revision is not reported as a duplicate; AsNoTracking keeps the
                // matched row out of the context.
                if (rule != null)
                {
                    _logger.LogDebug("IDS Rule With Same SID & Revision already Exist.");
                    return new(false, ResponseStatus.BadRequest, $"IDS Rule With Same SID & Revision already Exist.");
                }

                //if the user wants to save the rule as active, the rule must not interfere with any other rule revisions (of the same sid) that are already active
                if (input.Status == SignatureStatus.Enabled)
                {
                    // A failed check is treated as a backend error, while a successful check whose
                    // Data is true rejects the edit, with the checker's ErrorSummary placed at the
                    // start of the message.
                    ServiceResponse<bool> otherRuleRevsEnabled = await IsRuleHavingOtherRevisionsEnabled(ruleId, parsedRule.Data.Item1);
                    if (otherRuleRevsEnabled.Success)
                    {
                        if (otherRuleRevsEnabled.Data is true)
                        {
                            return new(false, ResponseStatus.BadRequest, $"{otherRuleRevsEnabled.ErrorSummary}, you can not have two revisions of the same SID enabled at the same time.");
                        }

                    }
                    else
                    {
                        _logger.LogDebug("Error while verifying other rule revision status, errorSummary: {Desc}", otherRuleRevsEnabled.ErrorSummary);
                        return new(false, ResponseStatus.BackendError, "Error while verifying other rule revision status.");
                    }
                }


                //fill the IDSRule (the DB rule) with the parsed rule values

                _logger.LogDebug("updating the rule fields...");
                // One time-ordered Guid and one timestamp are shared by every RuleChange entry of
                // this edit, so the entries can be grouped as a single change set.
                Guid correlationId = Guid.CreateVersion7();
                DateTime createdAt = _dateTimeProvider.UtcNow;
                //collect the changes that has been made to the rule record 
                List<RuleChange> ruleChanges = [];

                // Example: changing only the status from Disabled to Enabled skips this branch and
                // ends with a single Status entry in ruleChanges. Every entry is given the rule's
                // final SID and revision before it is saved.
                if (IDSRule.SignatureSourceCode != parsedRule.Data.Item1.SignatureSourceCode)
                {
                    //add the signature source code change record
                    ruleChanges.Add(new()
                    {
                        SignatureId = IDSRule.SignatureId,
                        ChangesCorrelationId = correlationId,
                        SignatureRev = IDSRule.SignatureRev,
                        ChangeType = RuleChangeType.RuleRevisionUpdated,
                        ChangedItem = RuleChangedItem.SourceCode,
                        OldValue = IDSRule.SignatureSourceCode,
                        NewValue = parsedRule.Data.Item1.SignatureSourceCode,
                        CreatedBy = changedBy,
                        CreatedAt = createdAt,
                    });
                    // Setting IsModified marks the column for the UPDATE even if change detection
                    // would not flag it.
                    IDSRule.SignatureSourceCode = parsedRule.Data.Item1.SignatureSourceCode;
                    _dbcontext.Entry(IDSRule).Property(x => x.SignatureSourceCode).IsModified = true;
                }
                
                var parsedIDSRule = parsedRule.Data.Item1;
                // The parsed fields below are copied onto the rule without RuleChange entries of
                // their own; only the source-code entry above records the edit to the rule text.
                if (IDSRule.SignatureAction != parsedIDSRule.SignatureAction)
                {
                    IDSRule.SignatureAction = parsedIDSRule.SignatureAction;
                    _dbcontext.Entry(IDSRule).Property(x => x.SignatureAction).IsModified = true;
                }
                if (IDSRule.SignaturePriority != parsedIDSRule.SignaturePriority)
                {
                    IDSRule.SignaturePriority = parsedIDSRule.SignaturePriority;
                    _dbcontext.Entry(IDSRule).Property(x => x.SignaturePriority).IsModified = true;
                }
                if (IDSRule.SignatureTarget != parsedIDSRule.SignatureTarget)
                {
                    IDSRule.SignatureTarget = parsedIDSRule.SignatureTarget;
                    _dbcontext.Entry(IDSRule).Property(x => x.SignatureTarget).IsModified = true;
                }
                // Thresholds are compared with SignatureThreshold.KeywordComparer rather than with
                // !=, so two instances that the comparer treats as equal are not written again.
                if (!SignatureThreshold.KeywordComparer.Equals(IDSRule.SignatureThreshold, parsedIDSRule.SignatureThreshold))
                {
                    IDSRule.SignatureThreshold = parsedIDSRule.SignatureThreshold;
                    _dbcontext.Entry(IDSRule).Property(x => x.SignatureThreshold).IsModified = true;
                }
                if (IDSRule.SignatureMessage != parsedRule.Data.Item1.SignatureMessage)
                {
                    IDSRule.SignatureMessage = parsedRule.Data.Item1.SignatureMessage;
                    _dbcontext.Entry(IDSRule).Property(x => x.SignatureMessage).IsModified = true;
                }
                // Once SID and revision are copied here, every RuleChange entry created below
                // carries the new SID and revision.
                if (IDSRule.SignatureId != parsedRule.Data.Item1.SignatureId)
                {
                    IDSRule.SignatureId = parsedRule.Data.Item1.SignatureId;
                    _dbcontext.Entry(IDSRule).Property(x => x.SignatureId).IsModified = true;
                }
                if (IDSRule.SignatureRev != parsedRule.Data.Item1.SignatureRev)
                {
                    IDSRule.SignatureRev = parsedRule.Data.Item1.SignatureRev;
                    _dbcontext.Entry(IDSRule).Property(x => x.SignatureRev).IsModified = true;
                }
                if (IDSRule.SignatureClasstype != parsedRule.Data.Item1.SignatureClasstype)
                {
                    IDSRule.SignatureClasstype = parsedRule.Data.Item1.SignatureClasstype;
                    _dbcontext.Entry(IDSRule).Property(x => x.SignatureClasstype).IsModified = true;
                }
                //general over ride settings
                var signatureActionOverride = OverrideOrNull(input.SignatureActionOverride, IDSRule.SignatureAction);
                // The stored override is compared with the value OverrideOrNull derives from the
                // input override and the rule's action, which has already been updated from the
                // parsed text above.
                if (IDSRule.SignatureActionOverride != signatureActionOverride)
                {
                    ruleChanges.Add(new()
                    {
                        SignatureId = IDSRule.SignatureId,
                        ChangesCorrelationId = correlationId,
                        SignatureRev = IDSRule.SignatureRev,
                        ChangeType = RuleChangeType.RuleRevisionUpdated,
                        ChangedItem = RuleChangedItem.ActionOverrideSettings,
                        OldValue = IDSRule.SignatureActionOverride,
                        NewValue = signatureActionOverride,
                        CreatedBy = changedBy,
                        CreatedAt = createdAt
                    });
                    IDSRule.SignatureActionOverride = signatureActionOverride;
                    _dbcontext.Entry(IDSRule).Property(x => x.SignatureActionOverride).IsModified = true;
                }
                var signaturePriorityOverride = OverrideOrNull(input.SignaturePriorityOverride, IDSRule.SignaturePriority);
                // Nullable priorities are logged as strings through ?.ToString(), so clearing an
                // override records a null NewValue.
                if (IDSRule.SignaturePriorityOverride != signaturePriorityOverride)
                {
                    ruleChanges.Add(new()
                    {
                        SignatureId = IDSRule.SignatureId,
                        ChangesCorrelationId = correlationId,
                        SignatureRev = IDSRule.SignatureRev,
                        ChangeType = RuleChangeType.RuleRevisionUpdated,
                        ChangedItem = RuleChangedItem.PriorityOverrideSettings,
                        OldValue = IDSRule.SignaturePriorityOverride?.ToString(),
                        NewValue = signaturePriorityOverride?.ToString(),
                        CreatedBy = changedBy,
                        CreatedAt = createdAt
                    });
                    IDSRule.SignaturePriorityOverride = signaturePriorityOverride;
                    _dbcontext.Entry(IDSRule).Property(x => x.SignaturePriorityOverride).IsModified = true;
                }
                var signatureTargetOverride = OverrideOrNull(input.SignatureTargetOverride, IDSRule.SignatureTarget);
                if (IDSRule.SignatureTargetOverride != signatureTargetOverride)
                {
                    ruleChanges.Add(new()
                    {
                        SignatureId = IDSRule.SignatureId,
                        ChangesCorrelationId = correlationId,
                        SignatureRev = IDSRule.SignatureRev,
                        ChangeType = RuleChangeType.RuleRevisionUpdated,
                        ChangedItem = RuleChangedItem.TargetOverrideSettings,
                        OldValue = IDSRule.SignatureTargetOverride,
                        NewValue = signatureTargetOverride,
                        CreatedBy = changedBy,
                        CreatedAt = createdAt
                    });
                    IDSRule.SignatureTargetOverride = signatureTargetOverride;
                    _dbcontext.Entry(IDSRule).Property(x => x.SignatureTargetOverride).IsModified = true;
                }
                // The input DTO is mapped with ToEntity only when present, and the result is
                // compared with the same keyword comparer used for the parsed threshold.
                SignatureThreshold? signatureThresholdOverride = OverrideOrNull(input.SignatureThresholdOverride?.ToEntity(), IDSRule.SignatureThreshold);
                if (!SignatureThreshold.KeywordComparer.Equals(IDSRule.SignatureThresholdOverride, signatureThresholdOverride))
                {
                    ruleChanges.Add(new()
                    {
                        SignatureId = IDSRule.SignatureId,
                        ChangesCorrelationId = correlationId,
                        SignatureRev = IDSRule.SignatureRev,
                        ChangeType = RuleChangeType.RuleRevisionUpdated,
                        ChangedItem = RuleChangedItem.ThresholdOverrideSettings,
                        OldValue = IDSRule.SignatureThresholdOverride?.ToString(),
                        NewValue = signatureThresholdOverride?.ToString(),
                        CreatedBy = changedBy,
                        CreatedAt = createdAt
                    });
                    IDSRule.SignatureThresholdOverride = signatureThresholdOverride;
                    _dbcontext.Entry(IDSRule).Property(x => x.SignatureThresholdOverride).IsModified = true;
                }
                //rule is status
                if (IDSRule.Status != input.Status)
                {
                    // Status entries store the readable text from Utils.GetSignatureStatusAsString
                    // rather than the enum value.
                    ruleChanges.Add(new()
                    {
                        SignatureId = IDSRule.SignatureId,
                        ChangesCorrelationId = correlationId,
                        SignatureRev = IDSRule.SignatureRev,
                        ChangeType = RuleChangeType.RuleRevisionUpdated,
                        ChangedItem = RuleChangedItem.Status,
                        OldValue = Utils.GetSignatureStatusAsString(IDSRule.Status),
                        NewValue = Utils.GetSignatureStatusAsString(input.Status),
                        CreatedBy = changedBy,
                        CreatedAt = createdAt
                    });
                    IDSRule.Status = input.Status;
                    _dbcontext.Entry(IDSRule).Property(x => x.Status).IsModified = true;
                }
                //category
                if (!ReferenceEquals(IDSRule.Category, category))
                {
                    // The comparison above is by reference: a null category from an input without
                    // an Id differs from a stored category, so the rule's category is cleared, and
                    // a different tracked Category object counts as a change.
                    ruleChanges.Add(new()
                    {
                        SignatureId = IDSRule.SignatureId,
                        ChangesCorrelationId = correlationId,
                        SignatureRev = IDSRule.SignatureRev,
                        ChangeType = RuleChangeType.RuleRevisionUpdated,
                        ChangedItem = RuleChangedItem.Category,
                        OldValue = IDSRule.Category?.Name,
                        NewValue = category?.Name,
                        CreatedBy = changedBy,
                        CreatedAt = createdAt
                    });
                    IDSRule.Category = category;
                    // Marking the reference as modified makes the category foreign key part of the
                    // update.
                    _dbcontext.Entry(IDSRule).Reference(x => x.Category).IsModified = true;
                }
                //deployment Settings
                if (!(IDSRule.DeploymentMode == input.DeploymentMode
                    && !(input.DeploymentMode == DeploymentMode.Custom && IDSRule.DeploymentTemplateId != input.DeploymentTemplate?.Id)))
                {
                    // The condition above leaves the settings unchanged only when the mode is the
                    // same and, for Custom, the template Id is too. Example: stored Custom with
                    // template 3 and input Custom with template 5 have equal modes, but the Custom
                    // template check is true, so this branch runs; input Custom with template 3
                    // skips it. The old text is captured before any field is overwritten.
                    var oldDeploymentSettings = GetDeploymentSettingsAsString(IDSRule);
                    IDSRule.DeploymentMode = input.DeploymentMode;
                    _dbcontext.Entry(IDSRule).Property(x => x.DeploymentMode).IsModified = true;
                    if (input.DeploymentMode == DeploymentMode.Custom)
                    {
                        // The null-forgiving operator is backed by the earlier Custom check, which
                        // returned BadRequest when the input had no template Id.
                        IDSRule.DeploymentTemplateId = input.DeploymentTemplate!.Id;
                        IDSRule.DeploymentTemplate = deploymentTemplate;
                    }
                    else
                    {
                        // Leaving Custom clears both the key and the navigation, so no template
                        // stays linked to the rule.
                        IDSRule.DeploymentTemplateId = null;
                        IDSRule.DeploymentTemplate = null;
                    }
                    _dbcontext.Entry(IDSRule).Property(x => x.DeploymentTemplateId).IsModified = true;
                    ruleChanges.Add(new()
                    {
                        SignatureId = IDSRule.SignatureId,
                        ChangesCorrelationId = correlationId,
                        SignatureRev = IDSRule.SignatureRev,
                        ChangeType = RuleChangeType.RuleRevisionUpdated,
                        ChangedItem = RuleChangedItem.DeploymentSettings,
                        OldValue = oldDeploymentSettings,
                        NewValue = GetDeploymentSettingsAsString(input.DeploymentMode, deploymentTemplate),
                        CreatedBy = changedBy,
                        CreatedAt = createdAt
                    });  
                }

                
                //we have to recreate the rule attributes list, then update the rule
                _logger.LogDebug("setting the rule attributes");
                // The final attribute list starts from the attributes parsed out of the rule text,
                // not from the stored rows.
                Collection<RuleAttribute> ruleAttributes = [];
                foreach (var kv in parsedRule.Data.Item2)
                {
                    ruleAttributes.Add(kv);
                }
                //user added tags section
                List<RuleAttribute> dbUserAddedTags = IDSRule.RuleAttributes
                    .ToList();
                // The stored attributes were copied into dbUserAddedTags before any removal, so
                // the tag comparison below still sees the old rows. A user-added input tag whose
                // name matches a user-added entry already in the list overwrites that entry's
                // value; any other is appended as the input object itself.
                foreach (RuleAttribute inputAttr in input.RuleAttributes.Where(attr => attr.Type == RuleAttributeType.UserAdded))
                {
                    RuleAttribute? ra = ruleAttributes.FirstOrDefault(x => x.Type == RuleAttributeType.UserAdded
                        && x.Name == inputAttr.Name);
                    if (ra != null)
                    {
                        ra.Value = inputAttr.Value;
                    }
                    else
                    {
                        ruleAttributes.Add(inputAttr);
                    }
                }
                var dbUserAddedTagsFiltered = dbUserAddedTags.Where(a => a.Type == RuleAttributeType.UserAdded).ToList();
                var inputUserAddedTags = ruleAttributes.Where(a => a.Type == RuleAttributeType.UserAdded).ToList();
                // Only user-added tags are compared, so attributes that come from the rule text
                // never produce a Tags entry here; Utils.RuleAttributeListsEqual decides what
                // counts as equal.
                if(!Utils.RuleAttributeListsEqual(dbUserAddedTagsFiltered, inputUserAddedTags))
                {
                    ruleChanges.Add(new()
                    {
                        SignatureId = IDSRule.SignatureId,
                        ChangesCorrelationId = correlationId,
                        SignatureRev = IDSRule.SignatureRev,
                        ChangeType = RuleChangeType.RuleRevisionUpdated,
                        ChangedItem = RuleChangedItem.Tags,
                        OldValue = Utils.GetRuleAttributesAsString(dbUserAddedTagsFiltered),
                        NewValue = Utils.GetRuleAttributesAsString(inputUserAddedTags),
                        CreatedBy = changedBy,
                        CreatedAt = createdAt
                    });
                }
                //first we remove all the attributes of this rule
                _logger.LogDebug("first we remove all the attributes of this rule");
                // Every stored attribute row of the rule is deleted, whatever its type, and the
                // list built above is inserted in their place, so any stored tag not sent in the
                // input is dropped.
                foreach (var item in IDSRule.RuleAttributes)
                {
                    _dbcontext.Remove(item);
                }
                //then we add the attributes in the final list
                _logger.LogDebug("then we add the attributes in the final list");
                foreach (var item in ruleAttributes)
                {
                    // Setting the navigation links each new row to this rule, so its foreign key
                    // is filled in on save.
                    item.IDSRule = IDSRule;
                    await _dbcontext.RuleAttributes.AddAsync(item);
                }

                //save and update changelog with ruleChange records
                if (ruleChanges.Count > 0)
                {
                    _logger.LogDebug("adding rule {Count} changes...", ruleChanges.Count);
                    // The entries are only queued here; they are written by the same
                    // SaveChangesAsync as the rule.
                    foreach (var change in ruleChanges)
                    {
                        change.SignatureId = IDSRule.SignatureId;
                        change.SignatureRev = IDSRule.SignatureRev;
                    }
                    await _dbcontext.RuleChanges.AddRangeAsync(ruleChanges);
                }
                else
                {
                    _logger.LogDebug("No Rule changes recorded.");
                }

                //update rule updated date
                IDSRule.UpdatedAt = _dateTimeProvider.UtcNow;
                // UpdatedAt is set on every call that reaches this point, even when ruleChanges is
                // empty, and reads the clock again rather than reusing createdAt.
                _dbcontext.Entry(IDSRule).Property(x => x.UpdatedAt).IsModified = true;

                //save all the changes we have and update the rule
                _logger.LogDebug("save all changes to database");
                // EF Core saves all pending inserts, deletes and updates in one transaction, so
                // the rule, its attributes and the change log are stored together or not at all.
                await _dbcontext.SaveChangesAsync();
                _logger.LogDebug("Exiting UpdateIDSRuleAsync successfully");
                return new(true, ResponseStatus.Ok, true);
            }
            catch (Exception ex)
            {
                // The full exception is logged, but the caller receives only a generic
                // BackendError message.
                _logger.LogError(ex, "Error in UpdateIDSRuleAsync: {Msg}", ex.Message);
                _logger.LogDebug("{StackTrace}", ex.ToString());
                return new(false, ResponseStatus.BackendError, $"Unexpected error encountered while updating IDS Rule.");
            }
        }
    }
}
