/*
 * Creates and updates IDS rules and changes their deployment settings, and reconciles a batch of
 * rule SIDs against malformed-rule and invalid-checksum records held by the audit repository.
 * CreateNewRule validates clusters, parses the raw Suricata text, rejects a duplicate SID and
 * revision pair and any blank attribute value, and merges parsed and user-supplied attributes. It
 * then writes the rule, its attributes, its source and a "created" change row inside one
 * repository transaction. UpdateIDSRule optionally reparses new raw text, applies the update,
 * pushes the rule to requested clusters and records one change row per kind of change. Change rows
 * from both paths carry the shared version counter that IncreaseRulesVersion increments.
 */
using System.Net;
using Amazon.NetworkFirewall.Model;
using BrameRix.Communication.Interfaces;
using BrameRix.Dapper;
using BrameRix.Dtos.AWSConfigDtos;
using BrameRix.Dtos.AwsNfmKeyManagementDto;
using BrameRix.Dtos.DTOsValidation;
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure;
using BrameRix.Infrastructure.ExternalServicesConfig;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Repositories.Interfaces;
using BrameRix.Services.Interfaces;


namespace BrameRix.Services
{
    public partial class IDSRuleService : IIDSRuleService
    {
        /// <summary>
        /// Every validation failure returns an unsuccessful response before the transaction at the
        /// end, so no rule, attribute, source or change row is written for a rejected request; only
        /// log entries are.
        /// </summary>
        private async Task<ServiceResponse<IDSRuleOutputDto>> CreateNewRule(string changedBy, NewIDSRuleInputDto input)
        {
            var traceModel = LogService.NewTraceModel("RuleOperation");
            var correlationId = traceModel.CorrelationId;
            var now = DateTime.UtcNow;
            // Local helper that binds the success audit call to this request's correlation id and
            // user.
            async Task Log(string action) => await AuditSimple.SuccessAsync(_logger, correlationId, changedBy, action);
            var category = await _repository.GetCategoryById(input.CategoryId);
            // The cluster list is loaded first so that unknown cluster ids can be rejected before
            // any parsing.
            var dbClusters = (await _clusterService.GetClusters()).Data;

            // Detect unknown clusters
            var missingClusters = input.Clusters.Where(c => !dbClusters.Select(a => a.Id).Contains(c.Id)).ToList();
            // Any requested id that is absent from the database list fails the whole request; for
            // example, requested ids 1 and 7 against stored ids 1 and 2 give "Unknown clusters:
            // 7".
            if (missingClusters.Any())
            {
                await LogService.LogToDatabase(correlationId, $"Attempt to add rule with unknown cluster(s): {string.Join(", ", missingClusters.Select(c => c.Id))}",
                    _logger.Error, LogLevels.critical, traceModel);
                _logger.Error($"Attempt to add rule with unknown cluster(s): {string.Join(", ", missingClusters.Select(c => c.Id))}");
                return new ServiceResponse<IDSRuleOutputDto>(false, message: $"Unknown clusters: {string.Join(", ", missingClusters.Select(c => c.Id))}", data: null);
            }

            // On success, Item1 of the result is the parsed rule model and Item2 its parsed
            // attributes; both are used by the later steps.
            var parsedRule = await _ruleParsingService.ParseSuricataRuleAsync(input.Raw, changedBy, correlationId);
            if (!parsedRule.Success)
            {
                _logger.Error(parsedRule.Message);
                await LogService.LogToDatabase(correlationId, $" rule with ID already exists:{parsedRule.Message}",
                     _logger.Error, LogLevels.critical, traceModel);
                return new ServiceResponse<IDSRuleOutputDto>(false, message: parsedRule.Message, data: null);
            }

            // A SID may already exist under other revisions, so every stored rule with this SID is
            // fetched and compared by revision.
            var existingRulesWithSid = await _repository.GetRulesBySid(parsedRule.Data.Item1.Sid);

            // Only an exact SID and SignatureRev match is rejected: with SID 1000 stored at
            // revision 2, a new SID 1000 at revision 2 fails, but revision 3 passes.
            if (existingRulesWithSid.Exists(r => r.SignatureRev == parsedRule.Data.Item1.SignatureRev))
            {
                await LogService.LogToDatabase(correlationId, $"A rule with the same SIGNATURE_REV  already exists: {parsedRule.Data.Item1.SignatureRev}",
                                _logger.Error, LogLevels.critical, traceModel);
                _logger.Error($"A rule with the same SIGNATURE_REV already exists: {parsedRule.Data.Item1.SignatureRev}");
                return new ServiceResponse<IDSRuleOutputDto>(false, message: $"Rule with same SID and SIGNATURE_REV already exists. Please change the rule.", data: null);
            }

            // Every parsed attribute must have a value, and the first blank one aborts creation.
            foreach (var attr in parsedRule.Data.Item2)
            {
                if (string.IsNullOrWhiteSpace(attr.Value))
                {
                    await LogService.LogToDatabase(correlationId, $"RuleAttribute '{attr.Name}' has empty Value.",
                     _logger.Error, LogLevels.critical, traceModel);
                    _logger.Error($"RuleAttribute '{attr.Name}' has empty Value.");

                    return new ServiceResponse<IDSRuleOutputDto>(false, message: $"RuleAttribute '{attr.Name}' has empty Value.", data: null);
                }
            }



            // Apply input attributes (add missing ones as new RuleAttribute)
            var inputAttrs = input.Attributes ?? new List<RuleAttributeInputDto>();
            // Parsed attributes are projected into the input DTO shape so they can be merged with
            // the user's list.
            var originalAttrs = parsedRule.Data.Item2.Select(a => new RuleAttributeInputDto
            {
                Name = a.Name,
                Value = a.Value
            }).ToList();
            // User-supplied attributes get the same blank-value check, but a failure here goes
            // only to the logger and not to the database log.
            foreach (var attr in inputAttrs)
            {
                if (string.IsNullOrWhiteSpace(attr.Value))
                {
                     _logger.Error($"RuleAttribute '{attr.Name}' has empty Value.");

                    return new ServiceResponse<IDSRuleOutputDto>(false, message: $"RuleAttribute '{attr.Name}' has empty Value.", data: null);
                }
            }

            // The merged items carry a Type, which the next check uses to pick out the UserAdded
            // entries.
            var finalAttrs = attributeMergingService.MergeAttributes(originalAttrs, inputAttrs);

            // Both input lists have already been checked for blank values, so this looks for
            // UserAdded entries in the merged result whose value is still blank.
            var missingUserAttrs = finalAttrs.Where(a =>
            a.Type == RuleAttributeType.UserAdded &&
            (string.IsNullOrWhiteSpace(a.Value)))
            .ToList();
            if (missingUserAttrs.Any())
            {
                await AuditSimple.WarnAsync(_logger, correlationId, changedBy, "CreateNewRule",
                    $"User {changedBy} tried to add a rule with missing ,needed UserAdded  attributes or missing values: {string.Join(", ", missingUserAttrs.Select(a => a.Name))}");

                await LogService.LogToDatabase(
                           correlationId,
                           $"User {changedBy} tried to add a rule with missing ,needed UserAdded  attributes or missing values: {string.Join(", ", missingUserAttrs.Select(a => a.Name))}",
                           _logger.Error,
                           LogLevels.critical,
                           traceModel
                       );
                // The response lists the attribute names so that the caller knows which values to
                // supply.
                return new ServiceResponse<IDSRuleOutputDto>(false,
                    message: $"You must provide values for attributes: {string.Join(", ", missingUserAttrs.Select(a => a.Name))}");
            }



            //Handle is activated
            var IsActivated = false;
            // 2. Determine IsActivated status
            if (input.DeploymentAwsIdsRuleGroup!.HasValue && input.DeploymentAwsIdsRuleGroup.Value == true)
            {

                IsActivated = true;

            }
            else
            {
                IsActivated = false;
            }
            // The model is built from the parsed rule, the looked-up category, the shared
            // timestamp and the activation flag.
            var rule = CreateRuleModel(changedBy, input, parsedRule.Data.Item1, category, now, IsActivated);

            // The rule is added first, and the attribute, source and change writes that reference
            // it follow. All four run inside WithTransactionAsync as one unit of work.
            await _repository.WithTransactionAsync(async () =>
            {


                await _repository.AddRuleToDatabaseParameter(rule);

                await attributeMergingService.AddRuleAttributesToDatabaseAsync(finalAttrs, rule);

                await sourceManagementService.AddRuleSourceToDatabase(rule, $"added by {changedBy}", correlationId);

                // 4. Log rule change history
                await _repository.AddNewRuleChange(new RuleChange
                {
                    ActionTime = now,
                    IdsruleId = rule.Id,
                    NewVersion = rule.Version,
                    NewSignatureRev = rule.SignatureRev,
                    AddedInVersion = version,
                    NewChecksum = rule.Checksum,
                    OldChecksum = null,
                    OldVersion = null,
                    OldSignatureRev = null,
                    RuleChangeTypeEnum = "created"
                });


            });



            // The output is built from the in-memory model that was just written.
            return new ServiceResponse<IDSRuleOutputDto>(true, data: rule.ToOutputDto());
        }
        /// <summary>
        /// Loads the rule and, when IsActivated is supplied, sets it on the loaded model. A null
        /// IsActivated leaves the model as it was, and success is returned with no data. This path
        /// uses a fresh Guid as its correlation id and passes no trace model to the database log.
        /// </summary>
        public async Task<ServiceResponse<IDSRuleOutputDto>> ChangeIdsRulesDeploymentSettings(long ruleId, string changedBy, ChangeIdsRulesDeploymentSettingsInputDto input)
        {
            var correlationId = Guid.NewGuid();
            _logger.Info($"Received ChangeIdsRulesDeploymentSettings request for rule id:{ruleId}");
            var rule = (await _repository.GetRuleById(ruleId: ruleId)).Data;
            if (rule is null)
            {
                _logger.Info($"Attempt to change deployment settings of non existed rule with id:{ruleId}");

                await LogService.LogToDatabase(correlationId, $"Attempt to change deployment settings of non existed rule with id:{ruleId}",
                    _logger.Error, LogLevels.critical, null);
                return new ServiceResponse<IDSRuleOutputDto>(false, message: $"Attempt to change deployment settings of non existed rule with id:{ruleId}", null);
            }



            if (input.IsActivated.HasValue)
            {

                rule.IsActivated = input.IsActivated.Value;
            }



            return new ServiceResponse<IDSRuleOutputDto>(true, data: null);
        }
        /// <summary>
        /// Applies a partial update to an existing rule. A missing rule returns failure at once.
        /// New raw text is parsed and must succeed before anything else runs, and the remaining
        /// writes and the change history happen inside one transaction.
        /// </summary>
        public async Task<ServiceResponse<IDSRuleOutputDto>> UpdateIDSRule(long ruleId, string changedBy, UpdateIDSRuleInputDto input)
        {
            var now = DateTime.UtcNow;
            var traceModel = LogService.NewTraceModel("RuleOperation");
            var correlationId = traceModel.CorrelationId;
            _logger.Info($"Received UpdateIDSRule request for rule id:{ruleId}");
            var originalRule = (await _repository.GetRuleById(ruleId)).Data;
            if (originalRule is null)
            {
                _logger.Info($"Attempt to update non existed rule with id:{ruleId}");

                await LogService.LogToDatabase(correlationId, $"Attempt to update non existed rule with id:{ruleId}",
                    _logger.Error, LogLevels.critical, null);
                return new ServiceResponse<IDSRuleOutputDto>(false, message: $"Attempt to update non existed rule with id:{ruleId}", null);
            }
            string? messageFromRuleUpdate = null;
            // Raw text is optional: null or whitespace skips parsing and leaves the stored raw
            // untouched.
            if (!string.IsNullOrWhiteSpace(input.Raw))
            {
                var parsedRule = await _ruleParsingService.ParseSuricataRuleAsync(input.Raw, changedBy, correlationId);

                if (parsedRule.Success == false)
                {
                    await LogService.LogToDatabase(correlationId, $"user {changedBy} tried to update raw by the following raw, but failed: {parsedRule.Message}: -{input.Raw}-",
                                  _logger.Error, LogLevels.critical, traceModel);
                    _logger.Error($" user {changedBy} tried to update raw by the following rawL {parsedRule.Message}: -{input.Raw}-");
                    return new ServiceResponse<IDSRuleOutputDto>(false, message: $"Failed to parse AWS Suricata rule.", data: null);
                }

                // The new raw text is written here, outside and before the transaction below.
                await _repository.ExecuteUpdateAsync(
                    r => r.SetProperty(x => x.Raw, input.Raw)
                );
                // The message parsed from the new raw text is kept as a fallback for the rule's
                // message.
                messageFromRuleUpdate = parsedRule.Data.Item1.Message;
            }



            // These values are captured before UpdateRule runs so the change rows can pair old
            // values with new ones.
            var oldRawRuleText = originalRule.Raw;
            var oldVersion = originalRule.Version;
            var oldSignatureRev = originalRule.SignatureRev;
            var oldChecksum = originalRule.Checksum;
            // Precedence is the explicit input message, then the message parsed from new raw, then
            // the stored one; for example, a null input message with reparsed message "X" gives
            // "X".
            var newMessage = input.Message ?? messageFromRuleUpdate ?? originalRule.Message;
            Category? category = null;
            // A default CategoryId means no category change. In that case category stays null and
            // no category change row is written.
            if (input.CategoryId != default)
            {
                category = await _repository.GetCategoryById(input.CategoryId);
            }

            await _repository.WithTransactionAsync(async () =>
            {
                // The comparisons below read originalRule after this call, so any difference from
                // the snapshot comes from what this call changes on that object.
                _ = await _repository.UpdateRule(originalRule, input, changedBy, correlationId, category);

                //Handle Clusters And Sources
                var dbClusters = (await _clusterService.GetClusters()).Data;

                // Detect unknown clusters
                var missingClusters = input.Clusters.Where(c => !dbClusters.Select(a => a.Id).Contains(c.Id)).ToList();
                // Unlike creation, unknown clusters are only logged here. The loop below skips
                // them because they are not found in dbClusters.
                if (missingClusters.Any())
                {
                    await LogService.LogToDatabase(correlationId, $"Attempt to Update rule with unknown cluster(s): {string.Join(", ", missingClusters.Select(c => c.Id))}",
                        _logger.Error, LogLevels.critical, traceModel);
                    _logger.Error($"Attempt to update rule with unknown cluster(s): {string.Join(", ", missingClusters.Select(c => c.Id))}");
                }



                // The host cluster is the stored cluster whose Name equals this machine's DNS host
                // name, or null when none matches.
                var host = Dns.GetHostName();
                var HostCluster = dbClusters.FirstOrDefault(x => x.Name == host);


                var inputClusterIds = input.Clusters.Select(x => x.Id).ToList();

                // Existing sources are narrowed to the clusters named in this request, so that any
                // requested cluster without a source shows up in the loop below.
                var ruleSources = (await _repository.GetSourceRuleByRuleId(ruleId)).Data;
                ruleSources = ruleSources.Where(x => inputClusterIds.Contains(x.ClusterId)).ToList();

                // The local source is refreshed only when this host's cluster is among the
                // requested ones.
                if (HostCluster is not null && inputClusterIds.Contains(HostCluster.Id))
                {
                    await sourceManagementService.UpdateRuleSource(originalRule, $"updated by {changedBy}", correlationId);
                }

                //any input cluster is in rulesourec
                foreach (var cl in input.Clusters)
                {
                    // A requested cluster that has no existing source gets the rule sent and a
                    // source added. HostCluster is passed as is and may be null.
                    if (!ruleSources.Any(x => x.ClusterId == cl.Id))
                    {
                        var sourceCluster = dbClusters.FirstOrDefault(x => x.Id == cl.Id);
                        if (sourceCluster is null)
                        {
                            continue;
                        }
                        await sourceManagementService.SendAndAddRuleAsync(originalRule, sourceCluster, HostCluster, $"updated by {changedBy}", correlationId);
                    }
                }

                // The return value of this call is discarded.
                _ = _repository.ChangeDashesToUnderline(originalRule);


                // Up to three rows are collected, one each for a raw change, a category change and
                // a message change.
                var changes = new List<RuleChange>();

                // A raw change is detected by comparing the snapshot with the object's Raw after
                // the update.
                if (oldRawRuleText != originalRule.Raw)
                {
                    var raw = new RuleChange
                    {
                        ActionTime = DateTime.UtcNow,
                        IdsruleId = ruleId,
                        OldRawRule = oldRawRuleText,
                        NewRawRule = originalRule.Raw,
                        OldChecksum = oldChecksum,
                        NewChecksum = originalRule.Checksum,
                        OldVersion = oldVersion,
                        NewVersion = originalRule.Version,
                        OldSignatureRev = oldSignatureRev,
                        NewSignatureRev = originalRule.SignatureRev,
                        AddedInVersion = version,
                        RuleChangeTypeEnum = "new_raw"
                    };
                    changes.Add(raw);
                }

                // A category row is written whenever a category was looked up, even if it matches
                // the old one.
                if (category is not null)
                {
                    // The type string embeds the category; for example, Name "Malware" and Code
                    // "M1" give "category_changed_to_Malwarecode:M1".
                    var categoryChanged = new RuleChange
                    {
                        ActionTime = DateTime.UtcNow,
                        IdsruleId = ruleId,
                        OldRawRule = oldRawRuleText,
                        NewRawRule = originalRule.Raw,
                        OldChecksum = oldChecksum,
                        NewChecksum = originalRule.Checksum,
                        OldVersion = oldVersion,
                        NewVersion = originalRule.Version,
                        OldSignatureRev = oldSignatureRev,
                        NewSignatureRev = originalRule.SignatureRev,
                        AddedInVersion = version,
                        RuleChangeTypeEnum = "category_changed_to_" + category.Name + "code:" + category.Code,
                    };

                    changes.Add(categoryChanged);
                }
                // A message row is written when either the input or the reparsed raw supplied a
                // message. Its type string embeds the resolved newMessage.
                if (messageFromRuleUpdate is not null || input.Message is not null)
                {
                    var messageFromRule = new RuleChange
                    {
                        ActionTime = DateTime.UtcNow,
                        IdsruleId = ruleId,

                        OldChecksum = oldChecksum,
                        NewChecksum = originalRule.Checksum,
                        OldVersion = oldVersion,
                        NewVersion = originalRule.Version,
                        OldSignatureRev = oldSignatureRev,
                        NewSignatureRev = originalRule.SignatureRev,
                        AddedInVersion = version,
                        RuleChangeTypeEnum = "message_Updated_" + newMessage
                    };
                    changes.Add(messageFromRule);
                }

                // All collected rows are saved in one call, and the list is empty when nothing
                // qualified.
                await _repository.AddRuleChanges(changes);


            }
            );


            _logger.Info($"done UpdateIDSRule - id:{ruleId}");
            return new ServiceResponse<IDSRuleOutputDto>(true, data: null);
        }
        /// <summary>
        /// Increments the shared version counter; change rows written afterwards carry the new
        /// value in AddedInVersion.
        /// </summary>
        public async Task IncreaseRulesVersion(long clusterId)
        {
            version++;
        }

        /// <summary>
        /// Fetches the malformed SID recorded for this trace. If that SID is in the batch it is
        /// dropped from the set, and the record is removed in both cases so it is not handled again
        /// for the same trace.
        /// </summary>
        private async Task RemoveMalformedRuleIfExists(HashSet<string> ruleSids, string traceId)
        {
            var malformedSid = await _auditREpository.GetMalformedRuleSidAsync(traceId);
            if (!string.IsNullOrEmpty(malformedSid))
            {
                if (ruleSids.Contains(malformedSid))
                {
                    await _auditREpository.RemoveMalformedRuleMessageAsync(traceId, malformedSid);
                    ruleSids.Remove(malformedSid);
                    _logger.Info($"Removed rule with SID: {malformedSid} from the list of rules to send as it was marked as malformed.");
                }
                else
                {
                    await _auditREpository.RemoveMalformedRuleMessageAsync(traceId, malformedSid);
                    _logger.Info($"Malformed rule with SID: {malformedSid} not found in the current batch, nothing to remove.");
                }
            }
            else
            {
                _logger.Info($"No malformed rule message found for traceId: {traceId}");
            }
        }


        /// <summary>
        /// Returns false when any invalid-checksum SID for this trace is in the batch, and true
        /// otherwise. For example, batch {1,2} with invalid {2,5} removes the messages for both 2
        /// and 5 and returns false. Invalid {5} alone overlaps nothing, removes nothing and returns
        /// true.
        /// </summary>
        private async Task<bool> HandleRuleChecksumValidation(HashSet<string> ruleSids, string traceId)
        {
            var invalidSids = await _auditREpository.GetAndClearInvalidChecksumSidsAsync(traceId);

            // The null-conditional comparison treats a null result the same as an empty one.
            if (invalidSids?.Any() == true)
            {
                var overlap = ruleSids.Intersect(invalidSids).Any();

                if (overlap)
                {
                    foreach (var sid in invalidSids)
                    {
                        await _auditREpository.RemoveInvalidChecksumMessageAsync(traceId, sid);
                    }
                    return false;
                }
            }
            else
            {
                // With no invalid SIDs found, any remaining invalid-checksum messages for the
                // trace are cleared before returning true.
                await _auditREpository.ClearInvalidChecksumMessagesAsync(traceId);
            }

            return true;
        }

    }
}
