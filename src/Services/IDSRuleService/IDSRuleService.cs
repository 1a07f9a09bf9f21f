/*
 * Adds rule categories and single detection rules to the database, and saves rule batches with one
 * retry when a duplicate-key conflict occurs. A new rule goes from AddNewIDSRuleAsync through
 * attribute extraction, then a check of the requested overrides against the rule's own action,
 * priority and target, then parsing of explicit metadata policies. It then takes one of two add
 * paths, chosen by whether the rule carries an originalrev attribute. Each step returns a
 * ServiceResponse, and the first non-Ok status and message are passed back to the caller. The
 * header regex constants are chained so that each one adds one named group to the previous one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BrameRix.Data;
using BrameRix.Models;
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Services.Interfaces;
using BrameRix.Helpers;
using BrameRix.Infrastructure.GeneratedFileCaching;

namespace BrameRix.Services.IDSRuleService
{
    public partial class IDSRuleService : IIDSRuleService
    {
        private readonly BrameRixContext _dbcontext;
        private readonly IGeneratedFileCache _generatedFileCache;
        private readonly ILicenseService _licenseService;
        private readonly AppConfig _appConfig;
        private readonly IDateTimeProvider _dateTimeProvider;
        private readonly IResourceManager _resourceManager;
        private readonly ILogger<IDSRuleService> _logger;
        /// <summary>
        /// Static, so every service instance and request shares one set of compiled patterns; the
        /// concurrent dictionary lets parallel requests read and add entries without locking.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Regex> _regexCache = new();

        // Number of extra attempts made when a concurrent save causes a duplicate-key conflict.
        private const int MaxDuplicateKeyRetries = 1;
        private const int ThresholdUpdateBatchSize = 1000;

        /// <summary>
        /// Anchored to the start of the rule, and the action must be followed by whitespace. For
        /// "rejectsrc" the "reject" alternative is tried first, the following \s+ fails on "s", and
        /// the regex backtracks to the longer alternative, so the order of the alternation does not
        /// cut longer actions short.
        /// </summary>
        internal const string ActionAttributePattern =
            @"^(?<action>pass|drop|reject|alert|rejectsrc|rejectdst|rejectboth)\s+";
        internal const string ActionAttributePatternMatchGroupName = "action";

        /// <summary>
        /// Only lowercase letters, digits and hyphens are allowed, so a header with an uppercase
        /// protocol such as "TCP" fails the whole chained match.
        /// </summary>
        internal const string ProtocolAttributePattern =
            ActionAttributePattern + @"(?<protocol>[a-z0-9-]+)\s+";
        internal const string ProtocolAttributePatternMatchGroupName = "protocol";

        // A single network value: either a (possibly negated, possibly nested) bracketed group or a plain token.
        private const string NetworkValuePattern =
            @"(?>(?>!?\[(?>[^\[\]();""]+|\[(?<network_group_depth>)|\](?<-network_group_depth>))*(?(network_group_depth)(?!))\])(?=\s)|[^\s]+)";

        internal const string SourceNetworkAttributePattern =
            ProtocolAttributePattern + "(?<source_network>" + NetworkValuePattern + @")\s+";
        internal const string SourceNetworkAttributePatternMatchGroupName = "source_network";

        /// <summary>
        /// The port class includes whitespace, so bracketed lists such as "[80, 443]" are accepted.
        /// A greedy run that takes the space after the port is given back so that the trailing \s+
        /// can match.
        /// </summary>
        internal const string SourcePortAttributePattern =
            SourceNetworkAttributePattern + @"(?<source_port>[\[\]\s:!,$_0-9a-zA-Z]+|any)\s+";
        internal const string SourcePortAttributePatternMatchGroupName = "source_port";

        /// <summary>
        /// Only the three arrow forms are accepted, and each must be separated from the ports by
        /// whitespace.
        /// </summary>
        internal const string DirectionAttributePattern =
            SourcePortAttributePattern + @"(?<direction>->|<>|=>)\s+";
        internal const string DirectionAttributePatternMatchGroupName = "direction";

        /// <summary>
        /// Reuses the same balanced-bracket network value as the source side, so both directions
        /// accept the same syntax.
        /// </summary>
        internal const string DestinationNetworkAttributePattern =
            DirectionAttributePattern + "(?<destination_network>" + NetworkValuePattern + @")\s+";
        internal const string DestinationNetworkAttributePatternMatchGroupName = "destination_network";

        /// <summary>
        /// Ends with \s+, so the destination port must be followed by whitespace before the options
        /// parenthesis.
        /// </summary>
        internal const string DestinationPortAttributePattern =
            DestinationNetworkAttributePattern + @"(?<destination_port>[\[\]\s:!,$_0-9a-zA-Z]+|any)\s+";
        internal const string DestinationPortAttributePatternMatchGroupName = "destination_port";

        /// <summary>
        /// Matches the whole header. Tracing "alert tcp $HOME_NET any -&gt; $EXTERNAL_NET 80 (":
        /// action=alert, protocol=tcp, source_network=$HOME_NET, source_port=any, direction=-&gt;,
        /// destination_network=$EXTERNAL_NET, destination_port=80.
        /// </summary>
        internal const string fullNetworkPattern = DestinationPortAttributePattern;
        internal static readonly List<string> fullNetworkPatternMatchGroupNames = new List<string> { "action", "protocol", "source_network", "source_port", "direction", "destination_network", "destination_port" };
        internal readonly List<string> NetworkPatternMatchGroupNames = new List<string> { ActionAttributePatternMatchGroupName, ProtocolAttributePatternMatchGroupName, SourceNetworkAttributePatternMatchGroupName, SourcePortAttributePatternMatchGroupName, DirectionAttributePatternMatchGroupName, DestinationNetworkAttributePatternMatchGroupName, DestinationPortAttributePatternMatchGroupName };

        /// <summary>
        /// The match starts at the first "(" that can reach the end, and the lazy group grows until
        /// a ")" is followed only by whitespace and the end of input. So it captures everything
        /// between the first opening and the final closing parenthesis, including nested ones.
        /// </summary>
        internal const string OptionsPattern = @"\((?<ruleOptions>.*?)\)\s*$";
        internal const string OptionsPatternMatchGroupName = "ruleOptions";

        /// <summary>
        /// Only digits are accepted, and the option must end with ";". A non-numeric sid does not
        /// match at all.
        /// </summary>
        internal const string SIDPattern = @"\s*sid:\s*(?<sid>\d+)\s*;";
        internal const string SIDPatternMatchGroupName = "sid";

        /// <summary>
        /// Same shape as the sid pattern, so the revision is captured as a digit string.
        /// </summary>
        internal const string RevPattern = @"\s*rev:\s*(?<rev>\d+)\s*;";
        internal const string RevPatternMatchGroupName = "rev";

        /// <summary>
        /// The tempered token stops only at a quote followed by optional whitespace and ";". For
        /// msg:"say "hi" now"; the captured msg is: say "hi" now.
        /// </summary>
        internal const string MsgPattern = @"msg:\s*""(?<msg>((?!""\s*;).)*)""\s*;";
        internal const string MsgPatternMatchGroupName = "msg";

        /// <summary>
        /// The value runs up to the first ";" and can contain no double quote.
        /// </summary>
        internal const string ClassTypePattern = @"classtype:\s*(?<classtype>[^"";]+)\s*;";
        internal const string ClassTypePatternMatchGroupName = "classtype";

        /// <summary>
        /// Digits only; a negative or non-numeric priority does not match.
        /// </summary>
        internal const string PriorityPattern = @"\s*priority:\s*(?<priority>\d+)\s*;";
        internal const string PriorityPatternMatchGroupName = "priority";

        /// <summary>
        /// Only src_ip or dest_ip is accepted; any other target value makes the option not match.
        /// </summary>
        internal const string TargetPattern = @"\s*target:\s*(?<target>src_ip|dest_ip)\s*;";
        internal const string TargetPatternMatchGroupName = "target";

        /// <summary>
        /// Needs a type and two key/value pairs, and allows up to two more. For "threshold: type
        /// limit, track by_src, count 1, seconds 60;": type=limit, key1=track/by_src, key2=count/1,
        /// key3=seconds/60, and the key4 groups are empty.
        /// </summary>
        internal const string ThresholdPattern =
            @"\s*threshold:\s*type\s*(?<type>threshold|limit|both|backoff)\s*,\s*(?<key1>[^\s,]+)\s+(?<key1_value>[^\s,]+)\s*,\s*(?<key2>[^\s,]+)\s+(?<key2_value>[^\s,;]+)(?:\s*,\s*(?<key3>[^\s,]+)\s+(?<key3_value>[^\s,;]+))?(?:\s*,\s*(?<key4>[^\s,]+)\s+(?<key4_value>[^\s,;]+))?\s*;";
        internal readonly List<(string, bool)> ThresholdPatternMatchGroupNames = new List<(string, bool)> { ("type", true), ("key1", true), ("key1_value", true), ("key2", true), ("key2_value", true), ("key3", false), ("key3_value", false), ("key4", false), ("key4_value", false) };

        /// <summary>
        /// The reference type must be one of the listed keywords. The value stops at the first
        /// comma, space or semicolon, so "reference: cve,2001-0001;" yields type cve and value
        /// 2001-0001.
        /// </summary>
        internal const string ReferenceAttributePattern =
            @"reference:\s*(?<referencetype>bugtraq|bid|cve|secunia|arachNIDS|McAfee|nessus|url|et|etpro|telus|osvdb|threatexpert|md5|exploitdb|openpacket|securitytracker|secunia|xforce|msft)\s*,\s*(?<referencevalue>[^, ;]+)\s*;";
        internal readonly List<string> ReferenceAttributePatternMatchGroupNames = new List<string>() { "referencetype", "referencevalue" };

        /// <summary>
        /// Captures the whole run of "key value" pairs, with optional commas between them, up to
        /// the closing ";". For "metadata: k1 v1, k2 v2;" the capture is "k1 v1, k2 v2".
        /// </summary>
        internal const string MetadataAttributePattern = @"metadata:\s*(?<metadata>([^\s,;]+\s+[^\s,;]+\s*,?\s*)+);";
        internal readonly List<string> MetadataAttributePatternMatchGroupNames = new List<string>() { "metadata" };

        /// <summary>
        /// Applied to the metadata capture to split it into pairs; "k1 v1, k2 v2" gives two
        /// matches, (k1, v1) and (k2, v2).
        /// </summary>
        internal const string MetadataKeyValuePairPattern = @"(?<key>[^\s,;]+)\s+(?<value>[^\s,;]+)";
        internal readonly List<string> MetadataKeyValuePairPatternMatchGroupNames = new List<string>() { "key", "value" };

        /// <summary>
        /// Requires the last option's ";" to be directly followed, apart from whitespace, by the
        /// closing parenthesis at the end of the rule.
        /// </summary>
        internal const string EndOfRulePattern = @";\s*\)\s*$";

        private static readonly List<string> AcceptedRuleActions = new List<string> {
            "pass", "drop", "reject", "alert", "rejectsrc", "rejectdst", "rejectboth"
        };
        private static readonly List<string> AcceptedRuleTargets = new List<string> { "src_ip", "dest_ip" };
        private static readonly HashSet<string> AwsRejectCapableProtocols = new HashSet<string> { "tcp" };

        private const int ExpiredRulesDeletionBatchSize = 1000;
        private const string ExpiredRulesDeletionChangedBy = "System: Expired Rules Cleanup";

        private static readonly UTF8Encoding RulesFileEncoding;

        #region Rules Add

        /// <summary>
        /// Rejects a duplicate name with BadRequest. Otherwise it inserts the category with
        /// matching creation and update times and returns Ok with true. Any exception is turned
        /// into a BackendError with a generic message.
        /// </summary>
        public async Task<ServiceResponse<bool>> AddNewCategoryAsync(
            BrameRix.Dtos.IDSRuleDtos.CategoryInputDto input)
        {
            try
            {
                _logger.LogDebug("Running AddNewCategoryAsync Name: {Name}", input.Name);

                // check if category with same name already exists
                Category? existingCategory = await _dbcontext.Categories.AsNoTracking()
                    .FirstOrDefaultAsync(cat => cat.Name == input.Name);
                // The lookup uses AsNoTracking, so the duplicate check leaves no tracked entity
                // that could conflict with the Add below.
                if (existingCategory != null)
                {
                    _logger.LogDebug("Category with same name already exists");
                    return new ServiceResponse<bool>(false, ResponseStatus.BadRequest,
                        $"Category with name {input.Name} already exists.");
                }

                // Create new category
                var now = _dateTimeProvider.UtcNow;
                // Both timestamps come from the single "now" value, so a new category starts with
                // CreatedAt equal to UpdatedAt.
                var category = new Category
                {
                    Name = input.Name,
                    Description = input.Description,
                    CreatedAt = now,
                    UpdatedAt = now
                };
                
                _logger.LogDebug("Adding new Category and saving changes to database");
                // AddAsync only stages the entity; nothing is written until SaveChangesAsync on
                // the next step.
                await _dbcontext.AddAsync(category);

                await _dbcontext.SaveChangesAsync();
                
                _logger.LogDebug("Exiting AddNewCategoryAsync successfully");
                return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
            }
            catch (Exception e)
            {
                // Only the message is logged at error level; the full exception with its stack
                // trace goes to debug.
                _logger.LogError("Error in AddNewCategoryAsync: {Msg}", e.Message);
                _logger.LogDebug(e.ToString());

                return new ServiceResponse<bool>(false, ResponseStatus.BackendError,
                    $"Unexpected error encountered while adding new category.");
            }
        }

        /// <summary>
        /// Saves one batch by calling ClassifyAndSaveRulesBatchAsync. Only duplicate-key failures
        /// are retried. Any other exception, or persistent conflicts, give a BackendError response
        /// with the change tracker cleared.
        /// </summary>
        private async Task<ServiceResponse<ICollection<(IDSRule, ResponseStatus, string)>>>
            AddOrUpdateIdsRuleInDbAsync(
            ICollection<(IDSRule, ICollection<RuleAttribute>)> rulesBatch,
            string statusForNewRule,
            string statusForNewRuleRev,
            string statusForCurrentRuleRev,
            bool importOldRuleRev,
            string idsRuleSourceName,
            DeploymentMode deploymentMode,
            IdsRuleDeploymentTemplate deploymentTemplate,
            string changedBy)
        {
            try
            {
                // With MaxDuplicateKeyRetries = 1, attempts 0 and 1 run, so the batch is saved at
                // most twice before the loop exits with attempt = 2.
                int attempt = 0;
                while (attempt <= MaxDuplicateKeyRetries)
                {
                    try
                    {
                        // Save the existing rule revision as Archived rule revision
                        // and add the new revision with the input content as Current Rule Revision
                        var respStatus = await ClassifyAndSaveRulesBatchAsync(rulesBatch, statusForNewRule,
                            statusForNewRuleRev, statusForCurrentRuleRev, importOldRuleRev,
                            idsRuleSourceName, deploymentMode, deploymentTemplate, changedBy);

                        // Whatever response the save returns, Ok or not, is passed back at once;
                        // only a thrown duplicate-key exception leads to another attempt.
                        return respStatus;
                    }
                    catch (DbUpdateException ex) when (IsDuplicateKeyException(ex))
                    {
                        // A concurrent task inserted one of these rules between the
                        // existence check and our save. Clear the change tracker and
                        // reset the batch entities so the batch can be saved again.
                        _logger.LogWarning(ex,
                            "Saving a batch of {Count} rules hit a duplicate-key conflict " +
                            "(a concurrent task inserted one of the batch rules) on attempt {Attempt}/{TotalAttempts}...",
                            rulesBatch.Count, attempt + 1, MaxDuplicateKeyRetries + 1);
                        // Clearing detaches every entity from the failed attempt, so the retry
                        // does not resend the same inserts that just conflicted.
                        _dbcontext.ChangeTracker.Clear();

                        foreach (var (incomingRule, incomingRuleAttributes) in rulesBatch)
                        {
                            // Resets the key so that the rule no longer carries an Id assigned
                            // during the failed save.
                            incomingRule.Id = 0;

                            // Drop incoming navigation children.
                            incomingRule.RuleAttributes?.Clear();
                            // Navigations and overrides attached in the failed attempt are dropped
                            // from the rule object. The separate attribute collection in the batch
                            // tuple is left untouched.
                            incomingRule.RuleSources?.Clear();
                            incomingRule.Category = null;
                            incomingRule.DeploymentTemplate = null;
                            incomingRule.SignatureActionOverride = null;
                            incomingRule.SignaturePriorityOverride = null;
                            incomingRule.SignatureTargetOverride = null;
                            incomingRule.SignatureThresholdOverride = null;
                        }
                        // Fall through to the next iteration and re-save.
                    }
                    // Reached only after a caught conflict, because a successful save returns from
                    // inside the try.
                    attempt++;
                }

                // Runs only when every attempt, the first plus each retry, hit a duplicate-key
                // conflict.
                _logger.LogError(
                    "Saving a batch of {Count} rules failed: duplicate-key conflicts " +
                    "persisted across {TotalAttempts} attempts.",
                    rulesBatch.Count, MaxDuplicateKeyRetries + 1);
                return new ServiceResponse<ICollection<(IDSRule, ResponseStatus, string)>>(false,
                    ResponseStatus.BackendError,
                    $"Duplicate-key conflicts persisted while adding rules to Database.");
            }
            catch (Exception e)
            {
                // Catches everything else, including a DbUpdateException that is not a duplicate
                // key, because the filter above lets such exceptions pass to this outer handler.
                _logger.LogError(e, "Error in AddOrUpdateIdsRuleInDbAsync: {Msg}", e.Message);
                _logger.LogDebug(e.ToString());

                // Clear the change tracker so entities from the failed attempt do not linger.
                try { _dbcontext.ChangeTracker.Clear(); }
                catch (Exception clearEx) { _logger.LogDebug(clearEx, "Could not clear the change tracker after a failed rules batch: {Msg}", clearEx.Message); }

                return new ServiceResponse<ICollection<(IDSRule, ResponseStatus, string)>>(false,
                    ResponseStatus.BackendError,
                    $"Unexpected error encountered while adding rule to Database.");
            }
        }

        /// <summary>
        /// Only a MySqlException wrapped as the inner exception with error code 1062 counts. Any
        /// other inner exception, or none, makes this false.
        /// </summary>
        private static bool IsDuplicateKeyException(Microsoft.EntityFrameworkCore.DbUpdateException exception)
            => exception.InnerException is MySqlConnector.MySqlException mySqlEx
               && (int)mySqlEx.ErrorCode == 1062;
        #endregion
}
}
