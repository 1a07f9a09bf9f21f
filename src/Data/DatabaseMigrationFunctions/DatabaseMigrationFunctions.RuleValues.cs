/*
 * What the 3.2.0 step's rule classification writes: each rule's four values and their overrides as
 * decided, and whether a value's history form holds nothing.
 */
using Microsoft.EntityFrameworkCore;

namespace BrameRix.Data.DatabaseMigrationFunctions
{
    public static partial class DatabaseMigrationFunctions
    {
        /// <summary>
        /// Whether a value's history form is empty: no value, or an empty text.
        /// </summary>
        private static bool HasNoValue(string? form) => string.IsNullOrEmpty(form);

        /// <summary>
        /// Stores the decided values and overrides on the rule with the given Id, dated updatedAt,
        /// inside the caller's transaction.
        /// </summary>
        private static Task<int> WriteRuleValuesAsync(BrameRixContext dbContext, long ruleId, RuleValueDecisions decisions, DateTime updatedAt)
            => dbContext.IDSRules
                .Where(r => r.Id == ruleId)
                .ExecuteUpdateAsync(setters => setters
                    .SetProperty(r => r.SignatureAction, decisions.Action.TextValue)
                    .SetProperty(r => r.SignaturePriority, decisions.Priority.TextValue)
                    .SetProperty(r => r.SignatureTarget, decisions.Target.TextValue)
                    .SetProperty(r => r.SignatureThreshold, decisions.Threshold.TextValue)
                    .SetProperty(r => r.SignatureActionOverride, decisions.Action.Override)
                    .SetProperty(r => r.SignaturePriorityOverride, decisions.Priority.Override)
                    .SetProperty(r => r.SignatureTargetOverride, decisions.Target.Override)
                    .SetProperty(r => r.SignatureThresholdOverride, decisions.Threshold.Override)
                    .SetProperty(r => r.UpdatedAt, updatedAt));
    }
}
