/*
 * Manages IDS rules, categories and deployment templates in the database, and builds the
 * downloadable rule package. For the package, GetEnabledAndTransformedIDSRulesAsync selects the
 * rules an instance should receive and filters them by license. It then hands them to
 * GetFinalRulesString, which runs GetFinalRuleString on each rule in parallel and collects rule
 * texts and warnings in concurrent bags. GetFinalRuleString applies a fixed chain of transforms
 * switched by AppSettings, and for AWS Network Firewall it also rewrites or skips rules. All
 * methods share the injected DbContext, and every method except DeleteExpiredRulesAsync turns
 * exceptions into a failed ServiceResponse rather than rethrowing.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using CsvHelper;
using ICSharpCode.SharpZipLib.Zip;
using BrameRix.Data;
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Infrastructure.GeneratedFileCaching;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Cronos;
using BrameRix.Helpers;
using BrameRix.Services.Interfaces;
using System.Linq.Expressions;

namespace BrameRix.Services.IDSRuleService;

public partial class IDSRuleService : IIDSRuleService
{
    /// <summary>
    /// Keeps one Regex per pattern text in the shared cache, so the cost of RegexOptions.Compiled
    /// is paid on first use and later calls for every rule reuse that instance.
    /// </summary>
    private static Regex GetOrAddCompiledRegex(string pattern) =>
        _regexCache.GetOrAdd(pattern, static pat => new Regex(pat, RegexOptions.Compiled));

    /// <summary>
    /// Only resourceManager is checked for null here. options.Value is read once, so the AppConfig
    /// seen by this instance is fixed at construction.
    /// </summary>
    public IDSRuleService(BrameRixContext dbcontext, BrameRix.Infrastructure.GeneratedFileCaching.IGeneratedFileCache generatedFileCache, ILicenseService licenseService, IOptions<AppConfig> options,
        IDateTimeProvider dateTimeProvider, IResourceManager resourceManager, ILogger<IDSRuleService> logger)
    {
        _dbcontext = dbcontext;
        _generatedFileCache = generatedFileCache;
        _licenseService = licenseService;
        _appConfig = options.Value;
        _dateTimeProvider = dateTimeProvider;
        _logger = logger;
        _resourceManager = resourceManager ?? throw new ArgumentNullException(nameof(resourceManager));
    }

    /// <summary>
    /// Loads the template and its link rows with tracking so they can be removed through the change
    /// tracker. The template is deleted only when it exists and no rule references it through
    /// DeploymentTemplateId.
    /// </summary>
    public async Task<ServiceResponse<bool>> DeleteIdsRuleDeploymentTemplateAsync(long templateId, string deletedBy)
    {
        try
        {
            _logger.LogDebug("Running DeleteIdsRuleDeploymentTemplateAsync with ID: {Id}", templateId);

            var existingTemplate = await _dbcontext.IdsRuleDeploymentTemplates
                .Include(t => t.Clusters).Include(t => t.ConfGroups).Include(t => t.Hosts).Include(t => t.Instances)
                .FirstOrDefaultAsync(t => t.Id == templateId);
            if (existingTemplate == null)
            {
                _logger.LogDebug("Template with ID {Id} not found", templateId);
                return new ServiceResponse<bool>(false, ResponseStatus.NotFound, $"Template with ID {templateId} was not found.");
            }

            // Only a count is needed, so no rule entities are loaded. For example, 3 referencing
            // rules give a BadRequest that tells the user 3 rule(s) still use the template.
            var rulesUsingTemplateCount = await _dbcontext.IDSRules.AsNoTracking().Where(r => r.DeploymentTemplateId == templateId).CountAsync();
            if (rulesUsingTemplateCount > 0)
            {
                _logger.LogDebug("Cannot delete template with ID {Id} because {Count} rules are using it", templateId, rulesUsingTemplateCount);
                return new ServiceResponse<bool>(false, ResponseStatus.BadRequest,
                    $"Cannot delete the deployment policy template because {rulesUsingTemplateCount} rule(s) are currently using it. Please update those rules to use a different template first.");
            }

            // Remove only marks the entities. Nothing reaches the database until SaveChangesAsync
            // runs; the link rows go with the template, as the model restricts deleting it before them.
            _dbcontext.RemoveRange(existingTemplate.Clusters!);
            _dbcontext.RemoveRange(existingTemplate.ConfGroups!);
            _dbcontext.RemoveRange(existingTemplate.Hosts!);
            _dbcontext.RemoveRange(existingTemplate.Instances!);
            _dbcontext.IdsRuleDeploymentTemplates.Remove(existingTemplate);
            await _dbcontext.SaveChangesAsync();

            _logger.LogDebug("Successfully deleted deployment policy template with ID: {Id} and Name: {Name}", templateId, existingTemplate.Name);

            return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in DeleteIdsRuleDeploymentTemplateAsync: {Msg}", ex.Message);
            _logger.LogDebug("{StackTrace}", ex.ToString());
            return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "Unexpected error encountered while deleting deployment policy template.");
        }
    }

    /// <summary>
    /// Builds the rule package for one instance. It filters rules in the database, projects them to
    /// RuleTransformInput and compiles them through GetFinalRulesString. The result is the joined
    /// rule text with the warnings. A failure from GetFinalRulesString is passed through as a
    /// failed response.
    /// </summary>
    public async Task<ServiceResponse<GeneratedPayload>> GetEnabledAndTransformedIDSRulesAsync(AppSettings appSettings, string cacheEntryNameSuffix, bool awsNetworkFirewallCompatible, ICollection<string> definedAwsRuleVariables, HostServiceInstance instance,
        DateTime? requesterUpdatedAt, DateTime buildBeganAt)
    {
        // Produces "fileName:buildBeganAt-requesterUpdatedAt", with both timestamps in round-trip
        // "O" format. When the requester sent no timestamp, the literal "null" takes its place, so
        // the string ends in "-null".
        string GetTransformedIDSRulesLastModifiedTimeString(string fileName)
        {
            var modifiedSinceSecondPart = requesterUpdatedAt.HasValue ? requesterUpdatedAt.Value.ToString("O") : "null";
            return $"{fileName}:{buildBeganAt.ToString("O")}-{modifiedSinceSecondPart}";
        }

        _logger.LogDebug("Running GetEnabledAndTransformedIDSRulesAsync for instance {ServiceInstanceId}, build began at {BuildBeganAt:O}, requester updated at {RequesterUpdatedAt}.",
         instance?.Id, buildBeganAt, requesterUpdatedAt);
        try
        {
            // Keeps enabled rules, narrowed to the rules the deployment settings give this
            // instance. Without an instance (the AWS Network Firewall export passes none), every
            // enabled rule is kept.
            var rulesQuery = _dbcontext.IDSRules.Where(r => r.Status == SignatureStatus.Enabled).AsNoTracking();
            if (instance != null)
                rulesQuery = BuildDeploymentFilterQuery(rulesQuery, instance);
            // Only the columns needed by the transforms are selected, so full rule entities are
            // never loaded.
            var rules = await rulesQuery
            .Select(RuleTransformInput.FromRule).ToListAsync();

            _logger.LogDebug("Loaded {Count} rows from the DB onto the memeory", rules.Count);
            var idsRulesString = GetFinalRulesString(rules, appSettings, definedAwsRuleVariables: definedAwsRuleVariables,
            awsNetworkFirewallCompatible: awsNetworkFirewallCompatible);
            // The maximum UpdatedAt is taken over the whole IDSRules table, not only the exported
            // rows. An empty table falls back to the provider's current time.
            var maxLastModifiedDate = await _dbcontext.IDSRules.MaxAsync(r => (DateTime?)r.UpdatedAt) ?? _dateTimeProvider.UtcNow;
            var lastModifiedTime = GetTransformedIDSRulesLastModifiedTimeString($"{cacheEntryNameSuffix}-{maxLastModifiedDate}");
            // A failed compile is returned with the inner status and error summary, so the caller
            // sees the original failure.
            if (!idsRulesString.Success)
            {
                _logger.LogDebug("GetFinalRulesString did not succeed in getting the IDS rules final string, responded with status: {Code}, data: {Data}, Msg: {Msg}.", idsRulesString.StatusCode, idsRulesString.Data, idsRulesString.ErrorSummary);
                return new ServiceResponse<GeneratedPayload>(false, idsRulesString.StatusCode, idsRulesString.ErrorSummary);
            }

            var (rulesString, rulesWarnings) = idsRulesString.Data;
            // Rule texts are joined with newlines in the SignatureId order that
            // GetFinalRulesString returns.
            var rulesText = string.Join("\n", rulesString.Select(r => r.RuleString));
            _logger.LogDebug("Finished GetEnabledAndTransformedIDSRulesAsync method.");
            _logger.LogDebug("Built {Count} rules with {Warnings} warnings, last modified: {LastModified}.", rules.Count, rulesWarnings.Count, lastModifiedTime);
            // The payload carries the rules text and the warnings of the rules that were changed
            // or left out.
            return new ServiceResponse<GeneratedPayload>(true, ResponseStatus.Ok, GeneratedPayload.Inline(rulesText, rulesWarnings.Select(w => w.Warning).ToList()));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error running GetEnabledAndTransformedIDSRulesAsync, Msg: {Msg}.", ex.Message);
            _logger.LogDebug("{Stack}", ex.ToString());
            return new ServiceResponse<GeneratedPayload>(false, ResponseStatus.BackendError, "Unexpected issue occured while generating IDS package.");
        }
    }


    /// <summary>
    /// Runs GetFinalRuleString for every rule in parallel. A successful rule adds (SignatureId,
    /// text) plus one entry for each of its warnings. A failed or skipped rule adds its
    /// ErrorSummary as a warning, so skipped rules appear only in the warnings list. ConcurrentBag
    /// is used because the callbacks add items from several threads.
    /// </summary>
    internal ServiceResponse<(ICollection<(long SignatureId, string RuleString)> compiledRules, ICollection<(long SignatureId, string Warning)> rulesWarnings)> GetFinalRulesString(IReadOnlyList<RuleTransformInput> rulesList, AppSettings appSettings, bool awsNetworkFirewallCompatible, ICollection<string> definedAwsRuleVariables)
    {
        try
        {
            _logger.LogDebug("Running GetFinalRulesString.");
            var compiledRules = new ConcurrentBag<(long, string)>();
            var rulesWarnings = new ConcurrentBag<(long SignatureId, string Warning)>();
            /* This has been changed from async over Task.WhenAll to Parallel over Async in version 2.2 due to a shared
             DBcontext being thread unsafe with the only option being to disable the optomised query being used per rule, which would introduce a critical performance regression.
             The disadvantage of this change in approach is that the underlying thread should be magaed by the framework for async,
             using async disposes the resource as soon as it is done awaiting instead of blocking the same thread for everything.
             Nethertheless, as performance and scalability was the main concern this degradation was accepted.
            */
            Parallel.ForEach(rulesList, rule =>
            {
                var result = GetFinalRuleString(rule, appSettings, awsNetworkFirewallCompatible, definedAwsRuleVariables).GetAwaiter().GetResult();
                // Success with warnings still counts as success, so the rule is exported and its
                // warnings are also recorded under its SignatureId.
                if (result.Success)
                {
                    compiledRules.Add(result.Data);
                    if (result.Warnings != null)
                    {
                        foreach (var warning in result.Warnings)
                            rulesWarnings.Add((rule.SignatureId, warning));
                    }
                }
                else rulesWarnings.Add((rule.SignatureId, result.ErrorSummary));
            });

            _logger.LogDebug("finished creating the transformed rules list, got {Success} rules and {Warn} warnings.", compiledRules.Count, rulesWarnings.Count);

            // The bags have no order, so both lists are sorted by SignatureId. For example,
            // signature ids arriving as 3, 1, 2 come out as 1, 2, 3, which keeps the package order
            // the same from one build to the next.
            return new ServiceResponse<(ICollection<(long, string)>, ICollection<(long, string Warning)>)>(true, ResponseStatus.Ok, (compiledRules.OrderBy(r => r.Item1).ToList(), rulesWarnings.OrderBy(r => r.SignatureId).ToList()));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in GetFinalRulesString: {Msg}", ex.Message);
            _logger.LogDebug("{Stack}", ex.ToString());
            return new ServiceResponse<(ICollection<(long, string)>, ICollection<(long, string)>)>(false, ResponseStatus.BackendError, "Unexpected error encountered compiling IDS Rules");
        }
    }

    /// <summary>
    /// Applies the transforms in a fixed order, each one taking the previous output, so later steps
    /// see earlier edits. The rule action is set first, so the AWS checks below judge the final
    /// action. For AWS Network Firewall, the method may rewrite reject actions as drop, remove
    /// spaces from network and port lists, or skip the rule entirely with RuleSkipped.
    /// </summary>
    internal async Task<ServiceResponse<(long, string)>> GetFinalRuleString(RuleTransformInput rule, AppSettings appSettings, bool isAwsNetworkFirewallCompatible, ICollection<string> definedAwsRuleVariables)
    {
        try
        {
            // Trimming lets the header pattern's ^ anchor sit directly on the action word.
            var sourceCode = rule.SignatureSourceCode.Trim();
            List<string> warnings = [];
            sourceCode = TransformRuleAction(appSettings.TransformRuleAction.Value, sourceCode, rule.SignatureActionOverride);

            sourceCode = await TransformPriorityKeywordAsync(appSettings.TransformPriorityKeyword.Value, sourceCode, rule.SignaturePriorityOverride);
            sourceCode = await TransformTargetKeywordAsync(appSettings.TransformTargetKeyword.Value, appSettings.UseHeuristicsToSetTargetKeyword.Value, sourceCode, rule.SignatureTargetOverride);
            sourceCode = await TransformThresholdKeywordAsync(appSettings.TransformThresholdKeyword.Value, sourceCode, rule.SignatureThresholdOverride);
            sourceCode = await InjectUserAddedAttributesAsync(appSettings.InjectUserAddedAttributesToRulesMetadataKeyword.Value, sourceCode, rule.UserAddedAttributes);
            sourceCode = await InjectRuleIdAsync(appSettings.InjectRuleIdToRulesMetadataKeyword.Value, sourceCode, rule.Id);
            // The URL is the configured application URL followed by /rules/ and the rule's
            // database Id.
            var ruleUrl = $"{_appConfig.GetUrl()}/rules/{rule.Id}";
            sourceCode = await InjectRuleUrlAsync(appSettings.InjectRuleUrlToRulesMetadataKeyword.Value, sourceCode, ruleUrl);
            sourceCode = await InjectRuleCategoryAsync(appSettings.InjectCategoryToRulesMetadataKeyword.Value, sourceCode, rule.CategoryName);
            sourceCode = await InjectExtractedReferencesAsync(appSettings.InjectExtractedReferencesToRulesMetadataKeyword.Value, sourceCode, rule.ExtractedReferences);
            sourceCode = await TransformExternalNetToAnyAsync(appSettings.TransformExternalNetToAny.Value, sourceCode);
            if (isAwsNetworkFirewallCompatible)
            {
                // Captures the rule header: action, protocol, source network and port, direction,
                // and destination network and port. A network may be a bracketed list with nested
                // brackets, tracked by the network_group_depth balancing group, and
                // (?(network_group_depth)(?!)) rejects lists whose brackets do not balance. For
                // example, "alert tcp [$HOME_NET, !$DNS_SERVERS] any -> $EXTERNAL_NET [80, 443] ("
                // matches, with the header ending at the space before "(".
                var networkAndProtocolPatternMatcher = GetOrAddCompiledRegex(@"^(?<action>pass|drop|reject|alert|rejectsrc|rejectdst|rejectboth)\s+(?<protocol>[a-z0-9-]+)\s+(?<source_network>(?>(?>!?\[(?>[^\[\]();""]+|\[(?<network_group_depth>)|\](?<-network_group_depth>))*(?(network_group_depth)(?!))\])(?=\s)|[^\s]+))\s+(?<source_port>[\[\]\s:!,$_0-9a-zA-Z]+|any)\s+(?<direction>->|<>|=>)\s+(?<destination_network>(?>(?>!?\[(?>[^\[\]();""]+|\[(?<network_group_depth>)|\](?<-network_group_depth>))*(?(network_group_depth)(?!))\])(?=\s)|[^\s]+))\s+(?<destination_port>[\[\]\s:!,$_0-9a-zA-Z]+|any)\s+");
                var match = networkAndProtocolPatternMatcher.Match(sourceCode);
                // A rule whose header does not parse is not exported. GetFinalRulesString records
                // the message below as a warning for that SignatureId.
                if (!match.Success)
                {
                    _logger.LogDebug("Skipped IDS rule because its rule header could not be parsed, rule Id: {Id} ,SID: {Sid}, Msg: {Msg}.", rule.Id, rule.SignatureId, rule.SignatureMessage);
                    return new ServiceResponse<(long, string)>(false, ResponseStatus.RuleSkipped, $"Skipped IDS rule because its rule header could not be parsed, Rule Id: {rule.Id} ,SID: {rule.SignatureId}, Msg: {rule.SignatureMessage}.");
                }
                var actionGroup = match.Groups[ActionAttributePatternMatchGroupName];
                var actualAction = actionGroup.Value;
                var protocolGroup = match.Groups[ProtocolAttributePatternMatchGroupName];
                var protocol = protocolGroup.Value;
                // For example, rejectboth on any protocol, or reject on a protocol missing from
                // AwsRejectCapableProtocols, is rewritten to drop. A reject whose protocol is in
                // that set is left unchanged.
                var isDedicatedRejectAction = actualAction is "rejectsrc" or "rejectdst" or "rejectboth";
                var isUnsupportedBareReject = actualAction == "reject" && !AwsRejectCapableProtocols.Contains(protocol);
                if (isDedicatedRejectAction || isUnsupportedBareReject)
                {
                    // AWS Network Firewall actions are pass, drop, and alert only. rejectsrc/rejectdst/rejectboth are dedicated
                    // Suricata reject actions that AWS cannot run directly, so they are exported as drop. Bare reject is supported
                    // by AWS only for tcp rules, anything else is exported as drop because the compile pipeline cannot emit the
                    // ICMP destination-unreachable / TCP-RST-SYN that would otherwise be generated.
                    warnings.Add(isDedicatedRejectAction
                        ? $"Rule action {actualAction} is not supported by AWS Network Firewall, exported as drop, Rule Id: {rule.Id} ,SID: {rule.SignatureId}, Msg: {rule.SignatureMessage}."
                        : $"Rule action reject is exported to AWS Network Firewall only for rules with the tcp protocol, this {protocol} rule was exported as drop, Rule Id: {rule.Id} ,SID: {rule.SignatureId}, Msg: {rule.SignatureMessage}.");
                    // Replaces the action text by position, so only the action token changes, for
                    // example "rejectsrc udp ..." becomes "drop udp ...". The header is then
                    // matched again because the old match's indexes and values refer to the text
                    // before the rewrite.
                    sourceCode = sourceCode[..actionGroup.Index] + "drop" + sourceCode[(actionGroup.Index + actionGroup.Length)..];
                    match = networkAndProtocolPatternMatcher.Match(sourceCode);
                    _logger.LogDebug("Exported IDS rule action {Action} as drop for AWS Network Firewall, rule Id: {Id} ,SID: {Sid}, Msg: {Msg}.", actualAction, rule.Id, rule.SignatureId, rule.SignatureMessage);
                }

                // header is the whole matched prefix, trailing whitespace included. It is edited
                // in place and then put back into the rule text.
                var header = match.Value;
                if (match.Success)
                {
                    // AWS receives network lists without spaces. For example, "[$HOME_NET,
                    // !$DNS_SERVERS]" becomes "[$HOME_NET,!$DNS_SERVERS]" through
                    // RewriteHeaderNetworks with a space-stripping function.
                    if (match.Groups[SourceNetworkAttributePatternMatchGroupName].Value.Contains(' ') || match.Groups[DestinationNetworkAttributePatternMatchGroupName].Value.Contains(' '))
                    {
                        header = RewriteHeaderNetworks(header, match, (network) => network.Replace(" ", ""));
                        _logger.LogWarning("Removed extra spaces from rule source/destination network section so that it become AWS Network Firewall compatible, Rule Id: {Id} ,SID: {Sid}, Msg: {Msg}.", rule.Id,
                     rule.SignatureId, rule.SignatureMessage);
                    }
                    if (match.Groups.ContainsKey(SourcePortAttributePatternMatchGroupName))
                    {
                        var sourcePort = match.Groups[SourcePortAttributePatternMatchGroupName].Value;
                        // Only bracketed port lists are changed. For example, "[80, 443]" becomes
                        // "[80,443]", while "any" or a single port is left as it is.
                        if (sourcePort.StartsWith('[') && sourcePort.Contains(' '))
                        {
                            header = header.Replace(sourcePort, sourcePort.Replace(" ", ""));
                            _logger.LogWarning("Removed extra spaces from rule source port section so that it become AWS Network Firewall compatible, Rule Id: {Id} ,SID: {Sid}, Msg: {Msg}.", rule.Id, rule.SignatureId, rule.SignatureMessage);
                        }
                    }
                    else
                        _logger.LogWarning("Could Not match rule network section source_port match group with rule: {Code}", sourceCode);
                    if (match.Groups.ContainsKey(DestinationPortAttributePatternMatchGroupName))
                    {
                        var destinationPort = match.Groups[DestinationPortAttributePatternMatchGroupName].Value;
                        if (destinationPort.StartsWith('[') && destinationPort.Contains(' '))
                        {
                            header = header.Replace(destinationPort, destinationPort.Replace(" ", ""));
                            _logger.LogWarning("Removed extra spaces from rule destination port section so that it become AWS Network Firewall compatible, Rule Id: {Id} ,SID: {Sid}, Msg: {Msg}.", rule.Id, rule.SignatureId, rule.SignatureMessage);
                        }
                    }
                    else
                        _logger.LogWarning("Could Not match rule network section destination_port match group with rule: {Code}", sourceCode);
                    // The original matched header text in the rule is replaced with the rewritten
                    // header, and the rule options after it are kept.
                    sourceCode = sourceCode.Replace(match.Value, header);
                }
                else
                    _logger.LogWarning("Could Not match rule network section  with rule: {Code}", sourceCode);

                // AWS Network Firewall requires pcre to be used together with one of the other content-matching keywords
                if (sourceCode.Contains("pcre:") && !sourceCode.Contains("content:") && !sourceCode.Contains("tls.sni;") &&
                    !sourceCode.Contains("http.host;") && !sourceCode.Contains("dns.query;"))
                {
                    // The check is a plain substring search over the whole rule text, so any one
                    // of the listed keywords anywhere in the rule keeps a pcre rule exported.
                    _logger.LogDebug("Skipped IDS rule because it is not compatible with AWS Network Firewall since the pcre keyword is used without any of the following keywords [tls.sni, http.host, dns.query, content], rule Id: {Id} ,SID: {Sid}, Msg: {Msg}.",
                    rule.Id, rule.SignatureId, rule.SignatureMessage);
                    return new ServiceResponse<(long, string)>(false, ResponseStatus.RuleSkipped, $"Skipped IDS rule because it is not compatible with AWS Network Firewall since the pcre keyword is used without any of the following keywords [tls.sni, http.host, dns.query, content], rule Id: {rule.Id} ,SID: {rule.SignatureId}, Msg: {rule.SignatureMessage}.");
                }
                if (match.Success)
                {
                    // The header from the last match is checked against the variables defined for
                    // AWS. On failure, Data holds the undefined variable names, joined with commas
                    // for the log and the skip message.
                    var definedVariablesAreValid = await IsRuleVariablesDefinedInList(match.Value, definedAwsRuleVariables);
                    if (!definedVariablesAreValid.Success)
                    {
                        _logger.LogDebug("Skipped IDS rule because it has the following undefined rule variables {Vars}, rule Id: {Id} ,SID: {Sid}, Msg: {Msg}.",
                        string.Join(",", definedVariablesAreValid.Data), rule.Id, rule.SignatureId, rule.SignatureMessage);
                        return new ServiceResponse<(long, string)>(false, ResponseStatus.RuleSkipped, $"Skipped IDS rule because it has the following undefined rule variables {string.Join(",", definedVariablesAreValid.Data)}, Rule Id: {rule.Id} ,SID: {rule.SignatureId}, Msg: {rule.SignatureMessage}.");
                    }
                }
                else
                    _logger.LogWarning("Could Not match rule network section  with rule: {Code}", sourceCode);
            }

            // Warnings come only from the reject-to-drop rewrite above. The rule is still returned
            // as a success so it stays in the package.
            if (warnings.Count > 0)
                return ServiceResponse<(long, string)>.SucceedWithWarnings(warnings, new(rule.SignatureId, sourceCode));

            return new ServiceResponse<(long, string)>(true, ResponseStatus.Ok, (rule.SignatureId, sourceCode));
        }
        catch (Exception ex)
        {
            // Any exception inside the transforms becomes a BackendError failure, which
            // GetFinalRulesString records as a warning for this SignatureId instead of aborting
            // the whole package.
            _logger.LogError(ex, "Error in GetFinalRuleString: {Msg}", ex.Message);
            _logger.LogDebug("{Stack}", ex.ToString());
            return new ServiceResponse<(long, string)>(false, ResponseStatus.BackendError, "Unexpected error encountered while compiling final rule string.");
        }
    }


}
