/*
 * Holds the rule-text grammar for IDS rules as regex constants, creates rule categories, and
 * narrows a rule query to the rules deployable on one host service instance. The header patterns
 * for action, protocol, source network, source port, direction, destination network and
 * destination port each repeat the previous pattern and add one field, so the longer patterns also
 * capture every earlier field. Option patterns pick single options such as sid, rev, msg or
 * threshold out of the parenthesised option list. AddNewCategoryAsync and
 * BuildDeploymentFilterQuery both work through the injected context and logger. The filter builder
 * only composes an IQueryable, and Entity Framework runs it when the caller enumerates it.
 */
using BrameRix.Data;
using BrameRix.Extensions;
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.Interfaces;
using BrameRix.Services.RuleUpdateScheduler;
using BrameRix.Services.HostMonitoringService;
using Microsoft.EntityFrameworkCore;
using BrameRix.Helpers;
using Microsoft.Extensions.Caching.Memory;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Cronos;

namespace BrameRix.Services.IDSRuleService
{
    public partial class IDSRuleService : IIDSRuleService
    {
        private readonly BrameRixContext _dbcontext;
        private readonly IMemoryCache _cache;
        private readonly ILicenseService _licenseService;
        private readonly AppConfig _appConfig;
        private readonly IDateTimeProvider _dateTimeProvider;
        private readonly IResourceManager _resourceManager;
        private readonly ILogger<IDSRuleService> _logger;
        /// <summary>
        /// Static, so every IDSRuleService instance shares one dictionary, and ConcurrentDictionary
        /// allows concurrent requests to use it.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Regex> _regexCache = new ConcurrentDictionary<string, Regex>();

        // Rule pattern constants with match group names
        internal const string ActionAttributePattern = @"^(?<action>pass|drop|reject|alert|rejectsrc|rejectdst|rejectboth)\s+";
        /// <summary>
        /// Each group-name constant must equal the named group inside the pattern just above it, or
        /// a lookup by this name finds nothing.
        /// </summary>
        internal const string ActionAttributePatternMatchGroupName = "action";

        /// <summary>
        /// Anchored at the start, so on "alert tcp $HOME_NET any -&gt; ..." this captures action
        /// "alert" and protocol "tcp"; as written the protocol class accepts only lowercase
        /// letters, digits and hyphens.
        /// </summary>
        internal const string ProtocolAttributePattern = @"^(?<action>pass|drop|reject|alert|rejectsrc|rejectdst|rejectboth)\s+(?<protocol>[a-z0-9-]+)\s+";
        internal const string ProtocolAttributePatternMatchGroupName = "protocol";

        /// <summary>
        /// Any run without whitespace counts as the network, so "$HOME_NET" or a bracketed list
        /// without spaces matches, but a list containing spaces does not.
        /// </summary>
        internal const string SourceNetworkAttributePattern = @"^(?<action>pass|drop|reject|alert|rejectsrc|rejectdst|rejectboth)\s+(?<protocol>[a-z0-9-]+)\s+(?<source_network>[^\s]+)\s+";
        internal const string SourceNetworkAttributePatternMatchGroupName = "source_network";

        /// <summary>
        /// The port class includes whitespace, so "[80, 443]" matches as one port; the greedy match
        /// backtracks until the mandatory whitespace and the next field can still match.
        /// </summary>
        internal const string SourcePortAttributePattern = @"^(?<action>pass|drop|reject|alert|rejectsrc|rejectdst|rejectboth)\s+(?<protocol>[a-z0-9-]+)\s+(?<source_network>[^\s]+)\s+(?<source_port>[\[\]\s:!,$_0-9a-zA-Z]+|any)\s+";
        internal const string SourcePortAttributePatternMatchGroupName = "source_port";

        /// <summary>
        /// Only "-&gt;", "&lt;&gt;" and "=&gt;" are accepted as direction tokens.
        /// </summary>
        internal const string DirectionAttributePattern = @"^(?<action>pass|drop|reject|alert|rejectsrc|rejectdst|rejectboth)\s+(?<protocol>[a-z0-9-]+)\s+(?<source_network>[^\s]+)\s+(?<source_port>[\[\]\s:!,$_0-9a-zA-Z]+|any)\s+(?<direction>->|<>|=>)\s+";
        internal const string DirectionAttributePatternMatchGroupName = "direction";

        internal const string DestinationNetworkAttributePattern = @"^(?<action>pass|drop|reject|alert|rejectsrc|rejectdst|rejectboth)\s+(?<protocol>[a-z0-9-]+)\s+(?<source_network>[^\s]+)\s+(?<source_port>[\[\]\s:!,$_0-9a-zA-Z]+|any)\s+(?<direction>->|<>|=>)\s+(?<destination_network>[^\s]+)\s+";
        internal const string DestinationNetworkAttributePatternMatchGroupName = "destination_network";

        /// <summary>
        /// Requires whitespace after the destination port, so the options must be separated from
        /// the header by at least one space.
        /// </summary>
        internal const string DestinationPortAttributePattern = @"^(?<action>pass|drop|reject|alert|rejectsrc|rejectdst|rejectboth)\s+(?<protocol>[a-z0-9-]+)\s+(?<source_network>[^\s]+)\s+(?<source_port>[\[\]\s:!,$_0-9a-zA-Z]+|any)\s+(?<direction>->|<>|=>)\s+(?<destination_network>[^\s]+)\s+(?<destination_port>[\[\]\s:!,$_0-9a-zA-Z]+|any)\s+";
        internal const string DestinationPortAttributePatternMatchGroupName = "destination_port";

        // Regex pattern to capture the full network pattern in an IDS rule.
        // The pattern captures the source_network, destination_network, source_port, and destination_port.
        internal const string fullNetworkPattern = @"^(?<action>pass|drop|reject|alert|rejectsrc|rejectdst|rejectboth)\s+(?<protocol>[a-z0-9-]+)\s+(?<source_network>[^\s]+)\s+(?<source_port>[\[\]\s:!,$_0-9a-zA-Z]+|any)\s+(?<direction>->|<>|=>)\s+(?<destination_network>[^\s]+)\s+(?<destination_port>[\[\]\s:!,$_0-9a-zA-Z]+|any)\s+";
        /// <summary>
        /// Lists the full pattern's groups in header order, from action through destination_port.
        /// </summary>
        internal static readonly List<string> fullNetworkPatternMatchGroupNames = new List<string> { "action", "protocol", "source_network", "source_port", "direction", "destination_network", "destination_port" };

        /// <summary>
        /// Same names in the same order as the static list above, built from the per-field
        /// constants instead of literals.
        /// </summary>
        internal readonly List<string> NetworkPatternMatchGroupNames = new List<string> { ActionAttributePatternMatchGroupName, ProtocolAttributePatternMatchGroupName, SourceNetworkAttributePatternMatchGroupName, SourcePortAttributePatternMatchGroupName, DirectionAttributePatternMatchGroupName, DestinationNetworkAttributePatternMatchGroupName, DestinationPortAttributePatternMatchGroupName };
        
        // Rule option patterns with match group names
        internal const string OptionsPattern = @"\((?<ruleOptions>.*?)\)\s*$";
        internal const string OptionsPatternMatchGroupName = "ruleOptions";
        
        /// <summary>
        /// "sid:1000001;" yields "1000001"; the semicolon is required.
        /// </summary>
        internal const string SIDPattern = @"\s*sid:\s*(?<sid>\d+)\s*;";
        internal const string SIDPatternMatchGroupName = "sid";
        
        internal const string RevPattern = @"\s*rev:\s*(?<rev>\d+)\s*;";
        internal const string RevPatternMatchGroupName = "rev";
        
        /// <summary>
        /// The tempered token stops only at a quote followed by optional spaces and ";", so msg:"a
        /// "b" c"; captures a "b" c with its inner quotes.
        /// </summary>
        internal const string MsgPattern = @"msg:\s*""(?<msg>((?!""\s*;).)*)""\s*;";
        internal const string MsgPatternMatchGroupName = "msg";
        
        /// <summary>
        /// The value class allows spaces, so "classtype: trojan-activity ;" captures
        /// "trojan-activity " with its trailing space.
        /// </summary>
        internal const string ClassTypePattern = @"classtype:\s*(?<classtype>[^"";]+)\s*;";
        internal const string ClassTypePatternMatchGroupName = "classtype";
        
        internal const string PriorityPattern = @"\s*priority:\s*(?<priority>\d+)\s*;";
        internal const string PriorityPatternMatchGroupName = "priority";
        
        /// <summary>
        /// Only src_ip and dest_ip are recognised targets.
        /// </summary>
        internal const string TargetPattern = @"\s*target:\s*(?<target>src_ip|dest_ip)\s*;";
        internal const string TargetPatternMatchGroupName = "target";
        
        /// <summary>
        /// Requires exactly three key/value pairs, so "threshold: type limit, track by_src, count
        /// 1, seconds 60;" gives key1 "track"/"by_src", key2 "count"/"1" and key3 "seconds"/"60"; a
        /// different number of pairs does not match.
        /// </summary>
        internal const string ThresholdPattern = @"\s*threshold:\s*type\s*(?<type>threshold|limit|both)\s*,\s*(?<key1>[^\s,]+)\s+(?<key1_value>[^\s,]+)\s*,\s*(?<key2>[^\s,]+)\s+(?<key2_value>[^\s,]+)\s*,\s*(?<key3>[^\s,]+)\s+(?<key3_value>[^\s,;]+)\s*;";
        internal readonly List<string> ThresholdPatternMatchGroupNames = new List<string> { "type", "key1", "key1_value", "key2", "key2_value", "key3", "key3_value" };
        
        /// <summary>
        /// The reference type must be one of the listed keywords, and the value stops at the first
        /// comma, space or semicolon.
        /// </summary>
        internal const string RefrenceAttributePattern = @"reference:\s*(?<referencetype>bugtraq|bid|cve|secunia|arachNIDS|McAfee|nessus|url|et|etpro|telus|osvdb|threatexpert|md5|exploitdb|openpacket|securitytracker|secunia|xforce|msft)\s*,\s*(?<referencevalue>[^, ;]+)\s*;";
        internal readonly List<string> RefrenceAttributePatternMatchGroupNames = new List<string>() { "referencetype", "referencevalue" };
        
        /// <summary>
        /// Captures the whole comma-separated pair list in one group, which the key/value pattern
        /// below then splits into single pairs.
        /// </summary>
        internal const string MetadataAttributePattern = @"metadata:\s*(?<metadata>([^\s,;]+\s+[^\s,;]+\s*,?\s*)+);";
        internal readonly List<string> MetadataAttributePatternMatchGroupNames = new List<string>() { "metadata" };
        
        /// <summary>
        /// On "former_category MALWARE, signature_severity Major" this yields the pairs
        /// (former_category, MALWARE) and (signature_severity, Major).
        /// </summary>
        internal const string MetadataKeyValuePairPattern = @"(?<key>[^\s,;]+)\s+(?<value>[^\s,;]+)";
        internal readonly List<string> MetadataKeyValuePairPatternMatchGroupNames = new List<string>() { "key", "value" };
        
        /// <summary>
        /// A rule must end with ";" and then ")", so "sid:1;)" passes but "sid:1)" fails.
        /// </summary>
        internal const string EndOfRulePattern = @";\s*\)\s*$";

        // Static collection of accepted rule actions for validation
        private static readonly List<string> AcceptedRuleActions = new List<string> {
            "pass", "drop", "reject", "alert", "rejectsrc", "rejectdst", "rejectboth"
        };
        /// <summary>
        /// Creates a new category for organizing IDS rules and activities
        /// </summary>
        /// <param name="input">Category creation data</param>
        /// <returns>Service response with creation result</returns>
        public async Task<ServiceResponse<bool>> AddNewCategoryAsync(CategoryInputDto input)
        {
            // Everything sits inside the try, so even a null input, which throws on input.Name,
            // ends as a BackendError response and not as a thrown exception.
            try
            {
                _logger.LogDebug("Running AddNewCategoryAsync Name: {Name}", input.Name);
                // AsNoTracking is used because the row is only tested for existence and is never
                // modified.
                var existingCategory = await _dbcontext.Categories.AsNoTracking().FirstOrDefaultAsync(cat => cat.Name == input.Name);
                if (existingCategory != null)
                {
                    _logger.LogDebug("Category with same name already exists");
                    // A duplicate name returns a BadRequest response and writes nothing to the
                    // database.
                    return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, $"Category with name {input.Name} already exists.");
                }

                var newCategory = new Category
                {
                    Name = input.Name,
                    Description = input.Description,
                };

                _logger.LogDebug("Adding new Category and saving changes to database");
                await _dbcontext.AddAsync(newCategory);
                // AddAsync only starts tracking the entity; the INSERT is issued here.
                await _dbcontext.SaveChangesAsync();
                _logger.LogDebug("Exiting AddNewCategoryAsync successfully");
                return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
            }
            catch (Exception ex)
            {
                _logger.LogError("Error in AddNewCategoryAsync: {Msg}", ex.Message);
                _logger.LogDebug(ex.ToString());
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "Unexpected error encountered while adding new category.");
            }
        }

        /// <summary>
        /// The caller must pass an instance whose Host, Host.ConfGroup and ConfGroup.Cluster
        /// navigations are loaded, because they are read in memory before the query is built.
        /// </summary>
        public IQueryable<IDSRule> BuildDeploymentFilterQuery(IQueryable<IDSRule> query, HostServiceInstance instance)
        {
            // The checks run in navigation order, and the first missing link throws; the exception
            // is not caught here, so it reaches the caller.
            if (instance == null)
            {
                _logger.LogError("Instance parameter is null in BuildDeploymentFilterQuery");
                throw new ArgumentNullException(nameof(instance));
            }
            if (instance.Host == null)
            {
                _logger.LogError("Instance {InstanceId} has no associated Host in BuildDeploymentFilterQuery", instance.Id);
                throw new ArgumentException("Instance has no associated Host", nameof(instance));
            }
            if (instance.Host.ConfGroup == null)
            {
                _logger.LogError("Host {HostId} has no associated ConfGroup in BuildDeploymentFilterQuery", instance.Host.Id);
                throw new ArgumentException("Host has no associated ConfGroup", nameof(instance));
            }
            if (instance.Host.ConfGroup.Cluster == null)
            {
                _logger.LogError("ConfGroup {ConfGroupId} has no associated Cluster in BuildDeploymentFilterQuery", instance.Host.ConfGroup.Id);
                throw new ArgumentException("ConfGroup has no associated Cluster", nameof(instance));
            }
            // The ids are copied into locals so the expression tree holds plain values that EF can
            // send as parameters, instead of navigating the instance inside the query.
            var clusterId = instance.Host.ConfGroup.Cluster.Id;
            var confGroupId = instance.Host.ConfGroup.Id;
            var hostId = instance.Host.Id;
            var instanceId = instance.Id;
            // In the Where below, Default-mode rules always pass and skip every exclusion check. A
            // Custom rule needs a template and passes when it has an Include entry for this
            // instance. With no instance entry at all, it needs NewResourcePolicy Deployed, or
            // Inherit together with one of these: a host Include; with no host entry, a ConfGroup
            // Include; with no ConfGroup entry, a cluster Include; or, with no cluster entry,
            // NewClusterPolicy Deployed.
            _logger.LogDebug("Building deployment filter for Instance {InstanceId} in Host {HostId}, ConfGroup {ConfGroupId}, Cluster {ClusterId}", instanceId, hostId, confGroupId, clusterId);
            // Only include rules that can actually be deployed to this instance
            query = query.Where(rule =>
                // Either Default mode OR Custom mode with valid deployment template
                rule.DeploymentMode == DeploymentMode.Default ||
                (rule.DeploymentMode == DeploymentMode.Custom &&
                rule.DeploymentTemplate != null && (
                // Explicitly included
                rule.DeploymentTemplate.Instances.Any(i => i.InstanceId == instanceId && i.RelationshipType == DeploymentRelationshipType.Include) ||
                // No instance-level rule → check new resource policy and parent levels
                !rule.DeploymentTemplate.Instances.Any(i => i.InstanceId == instanceId) &&
                    (
                        // New instance policy is Deployed (all new instances get the rule)
                        rule.DeploymentTemplate.NewResourcePolicy == NewResourceDeploymentPolicy.Deployed ||
                        // New policy is Inherit and inherited from parent
                        (rule.DeploymentTemplate.NewResourcePolicy == NewResourceDeploymentPolicy.Inherit && (
                            rule.DeploymentTemplate.Hosts.Any(h => h.HostId == hostId && h.RelationshipType == DeploymentRelationshipType.Include) ||
                            !rule.DeploymentTemplate.Hosts.Any(h => h.HostId == hostId) &&
                            (
                                // ✅ Explicitly included at ConfGroup level
                                rule.DeploymentTemplate.ConfGroups.Any(cg => cg.ConfGroupId == confGroupId && cg.RelationshipType == DeploymentRelationshipType.Include) ||
                                // ✅ No ConfGroup rule → check cluster
                                (!rule.DeploymentTemplate.ConfGroups.Any(cg => cg.ConfGroupId == confGroupId) &&
                                    rule.DeploymentTemplate.Clusters.Any(c => c.ClusterId == clusterId && c.RelationshipType == DeploymentRelationshipType.Include)) ||
                                (
                                    // ✅ No cluster rule → check cluster new policy
                                    !rule.DeploymentTemplate.Clusters.Any(c => c.ClusterId == clusterId) &&
                                    rule.DeploymentTemplate.NewClusterPolicy == NewClusterDeploymentPolicy.Deployed)))))
                // Exclusion checks
                && !rule.DeploymentTemplate.Instances.Any(i => i.InstanceId == instanceId && i.RelationshipType == DeploymentRelationshipType.Exclude)
                && !rule.DeploymentTemplate.Hosts.Any(h => h.HostId == hostId && h.RelationshipType == DeploymentRelationshipType.Exclude)
                && !rule.DeploymentTemplate.ConfGroups.Any(cg => cg.ConfGroupId == confGroupId && cg.RelationshipType == DeploymentRelationshipType.Exclude)
                && !rule.DeploymentTemplate.Clusters.Any(c => c.ClusterId == clusterId && c.RelationshipType == DeploymentRelationshipType.Exclude))));
            // Because && binds tighter than ||, the four exclusion checks apply only to the second
            // branch, so an instance Include still passes despite Exclude entries at host,
            // ConfGroup or cluster level. For example, with no instance entry, a ConfGroup Include
            // and a cluster Exclude, the rule is dropped; adding an instance Include brings it
            // back.
            _logger.LogDebug("Deployment filter query built successfully for instance {InstanceId}", instanceId);
            // The query is returned without being run; the database is hit only when the caller
            // enumerates it.
            return query;
        }
    }
}
