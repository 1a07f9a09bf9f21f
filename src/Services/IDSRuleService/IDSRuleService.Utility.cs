/*
 * Compares stored rule attributes with attributes parsed from rule text, rewrites rule source to
 * add metadata entries, and narrows a rule query to the rules one sensor instance should receive.
 * The attribute check counts parsed entries by type, name and value, then uses up those counts
 * with the stored entries. The deployment filter reads the instance's host, group and cluster IDs
 * once, then adds a single Where clause to the caller's query.
 */
using BrameRix.Models;
using System.Text.RegularExpressions;

namespace BrameRix.Services.IDSRuleService {

    public partial class IDSRuleService : IIDSRuleService {

        /// <summary>
        /// Only the five text-derived types take part, and duplicates must match in number. With
        /// parsed {Reference A, Reference A, Classification B} and stored {Reference A,
        /// Classification B}, both stored entries match, so matchedCount is 2 while parsedCount is
        /// 3, and the result is false. A null stored list counts as empty, so it is equal only when
        /// no parsed attribute is text-derived.
        /// </summary>
        private static bool HaveSameTextDerivedAttributes(IEnumerable<RuleAttribute> storedAttrs, IEnumerable<RuleAttribute> parsedAttrs) {
            var storedCounts = new Dictionary<(RuleAttributeType Type, string Name, string Value), int>();
            var parsedCount = 0;

            // First pass: count all parsed text-derived attributes
            foreach (var pa in parsedAttrs) {
                if (IsTextDerivedAttribute(pa.Type)) {
                    var key = (pa.Type, pa.Name, pa.Value);
                    // GetValueOrDefault yields 0 for a new key, so the first occurrence stores 1.
                    storedCounts[key] = storedCounts.GetValueOrDefault(key) + 1;
                    parsedCount++;
                }
            }

            // Second pass: validate stored attributes against parsed ones
            var matchedCount = 0;
            foreach (var sa in storedAttrs ?? Array.Empty<RuleAttribute>()) {
                if (IsTextDerivedAttribute(sa.Type)) {
                    var key = (sa.Type, sa.Name, sa.Value);
                    // A count already at 0 means the stored side has more copies of this key than
                    // the parsed side, e.g. a third stored Reference A against two parsed ones.
                    if (!storedCounts.TryGetValue(key, out var count) || count == 0) {
                        return false; // Found an attribute that doesn't match
                    }
                    // Decrementing rather than removing lets each parsed copy pair with exactly
                    // one stored copy.
                    storedCounts[key] = count - 1;
                    matchedCount++;
                }
            }

            // Both must have same count
            return matchedCount == parsedCount;
        }

        private static bool IsTextDerivedAttribute(RuleAttributeType type) {
            return type switch {
                RuleAttributeType.RuleReference => true,
                RuleAttributeType.RuleClassType => true,
                RuleAttributeType.RuleProtocol => true,
                RuleAttributeType.RuleAction => true,
                RuleAttributeType.RuleMetadata => true,
                _ => false
            };
        }

        /// <summary>
        /// When the metadata pattern matches, only its first match is extended: its last character
        /// is dropped and ", additions;" is written in its place, with the surrounding text kept.
        /// Otherwise every match of the end-of-rule pattern is replaced whole by "; metadata:
        /// additions;)", so the matched text itself is not kept.
        /// </summary>
        private static string AppendToOrCreateMetadataKeyword(string sourceCode, string additions) {
            var match = GetOrAddCompiledRegex(MetadataAttributePattern).Match(sourceCode);
            if (match.Success) {
                var mdStart = match.Index;
                var mdLen = match.Length;
                return string.Concat(
                    sourceCode.AsSpan(0, mdStart),
                    sourceCode.AsSpan(mdStart, mdLen - 1),
                    $", {additions};".AsSpan(),
                    sourceCode.AsSpan(mdStart + mdLen));
            }
            var template = GetOrAddCompiledRegex(EndOfRulePattern);
            return template.Replace(sourceCode, _ => $"; metadata: {additions};)");
        }

        /// <summary>
        /// The query is only composed here and runs when the caller enumerates it. Host, ConfGroup
        /// and Cluster must all be non-null, or the missing link is logged and an ArgumentException
        /// is thrown.
        /// </summary>
        public IQueryable<IDSRule> BuildDeploymentFilterQuery(IQueryable<IDSRule> query, HostServiceInstance instance) {
            // Validate input hierarchy
            if (instance == null) {
                _logger.LogError("Instance parameter is null in BuildDeploymentFilterQuery");
                throw new ArgumentNullException(nameof(instance));
            }

            if (instance.Host == null) {
                _logger.LogError("Instance {InstanceId} has no associated Host in BuildDeploymentFilterQuery", instance.Id);
                throw new ArgumentException("Instance has no associated Host", nameof(instance));
            }

            if (instance.Host.ConfGroup == null) {
                _logger.LogError("Host {HostId} has no associated ConfGroup in BuildDeploymentFilterQuery", instance.Host.Id);
                throw new ArgumentException("Host has no associated ConfGroup", nameof(instance));
            }

            if (instance.Host.ConfGroup.Cluster == null) {
                _logger.LogError("ConfGroup {ConfGroupId} has no associated Cluster in BuildDeploymentFilterQuery", instance.Host.ConfGroup.Id);
                throw new ArgumentException("ConfGroup has no associated Cluster", nameof(instance));
            }

            var clusterId = instance.Host.ConfGroup.Cluster.Id;
            var confGroupId = instance.Host.ConfGroup.Id;
            var hostId = instance.Host.Id;
            var instanceId = instance.Id;

            _logger.LogDebug("Building deployment filter for Instance {InstanceId} in Host {HostId}, ConfGroup {ConfGroupId}, Cluster {ClusterId}",
                instanceId, hostId, confGroupId, clusterId);

            // Default-mode rules always pass, and Custom-mode rules need a template. An instance
            // Include wins. An unlisted instance passes if NewResourcePolicy is Deployed, or if it
            // is Inherit and one of these holds: the host is included; or the host is unlisted and
            // the group is included, or the group is unlisted and the cluster is included, or the
            // cluster is unlisted and NewClusterPolicy is Deployed. An Exclude at any level still
            // removes the rule. For example, an unlisted instance with policy Inherit, host
            // Include and group Exclude is not deployed.
            var filteredQuery = query.Where(rule =>
                rule.DeploymentMode == DeploymentMode.Default ||
                (rule.DeploymentMode == DeploymentMode.Custom &&
                 rule.DeploymentTemplate != null &&
                 (
                  (
                   (rule.DeploymentTemplate.Instances.Any(i => i.InstanceId == instanceId && i.RelationshipType == DeploymentRelationshipType.Include))
                   || (
                    !rule.DeploymentTemplate.Instances.Any(i => i.InstanceId == instanceId) &&
                    (
                     rule.DeploymentTemplate.NewResourcePolicy == NewResourceDeploymentPolicy.Deployed
                     || (
                      rule.DeploymentTemplate.NewResourcePolicy == NewResourceDeploymentPolicy.Inherit &&
                      (
                       rule.DeploymentTemplate.Hosts.Any(h => h.HostId == hostId && h.RelationshipType == DeploymentRelationshipType.Include)
                       || (
                        !rule.DeploymentTemplate.Hosts.Any(h => h.HostId == hostId) &&
                        (
                         rule.DeploymentTemplate.ConfGroups.Any(cg => cg.ConfGroupId == confGroupId && cg.RelationshipType == DeploymentRelationshipType.Include)
                         || (
                          !rule.DeploymentTemplate.ConfGroups.Any(cg => cg.ConfGroupId == confGroupId)
                          && rule.DeploymentTemplate.Clusters.Any(c => c.ClusterId == clusterId && c.RelationshipType == DeploymentRelationshipType.Include)
                         )
                         || (
                          !rule.DeploymentTemplate.Clusters.Any(c => c.ClusterId == clusterId) &&
                          rule.DeploymentTemplate.NewClusterPolicy == NewClusterDeploymentPolicy.Deployed
                         )
                        )
                       )
                      )
                     )
                    )
                   )
                  )
                  && !rule.DeploymentTemplate.Instances.Any(i => i.InstanceId == instanceId && i.RelationshipType == DeploymentRelationshipType.Exclude)
                  && !rule.DeploymentTemplate.Hosts.Any(h => h.HostId == hostId && h.RelationshipType == DeploymentRelationshipType.Exclude)
                  && !rule.DeploymentTemplate.ConfGroups.Any(cg => cg.ConfGroupId == confGroupId && cg.RelationshipType == DeploymentRelationshipType.Exclude)
                  && !rule.DeploymentTemplate.Clusters.Any(c => c.ClusterId == clusterId && c.RelationshipType == DeploymentRelationshipType.Exclude)
                 )
                )
            );

            _logger.LogDebug("Deployment filter query built successfully for instance {InstanceId}", instanceId);

            return filteredQuery;
        }
    }
}
