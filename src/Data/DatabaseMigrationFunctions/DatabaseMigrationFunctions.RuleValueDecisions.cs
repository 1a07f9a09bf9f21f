/*
 * Holds the values an upgrade step weighs for each rule. LatestUserValueChanges answers lookups
 * for the newest history text by signature and item. A ValueDecision for each of action, priority,
 * target and threshold records the text value, the override, a reason, whether the rule changes
 * and an optional history entry. RuleValueDecisions combines the four decisions into rule-wide
 * answers.
 */
using BrameRix.Models;

namespace BrameRix.Data.DatabaseMigrationFunctions;

public static partial class DatabaseMigrationFunctions
{
    private sealed partial record StoredRuleValues;

    /// <summary>
    /// Keys pair a signature id with an item, so each signature holds at most one latest text per
    /// item.
    /// </summary>
    private sealed class LatestUserValueChanges(
        IReadOnlyDictionary<(long SignatureId, RuleChangedItem Item), string> newValues)
    {
        public bool TryGetLatest(long signatureId, RuleChangedItem item, out string? newValue) =>
            newValues.TryGetValue((signatureId, item), out newValue);

        /// <summary>
        /// True only when a latest action entry exists, is non-null and starts with the reset
        /// prefix under an ordinal, case-sensitive comparison.
        /// </summary>
        public bool ActionWasLastResetToTheText(long signatureId) =>
            TryGetLatest(signatureId, RuleChangedItem.ActionOverrideSettings, out string? actionOverride) &&
                actionOverride != null && actionOverride.StartsWith(ActionResetToDefaultHistoryPrefix, StringComparison.Ordinal);
    }

    private sealed record RuleValueKind<T>(
        RuleChangedItem HistoryItem,
        Func<T, string> AsHistoryText,
        Func<T, bool> FitsAnOverride);

    private sealed record RuleTextValues(bool IsParsed, string? Action, long? Priority, string? Target, SignatureThreshold? Threshold);

    private sealed record ValueDecision<T>(
        T? TextValue,
        T? Override,
        RuleValueReason Reason,
        bool ChangesTheRule,
        ValueHistoryChange? HistoryChange)
    {
    }

    private sealed record RuleValueDecisions(
        ValueDecision<string?> Action,
        ValueDecision<long?> Priority,
        ValueDecision<string?> Target,
        ValueDecision<SignatureThreshold?> Threshold)
    {
        /// <summary>
        /// True as soon as any one of the four decisions changes the rule.
        /// </summary>
        public bool ChangesTheRule => Action.ChangesTheRule || Priority.ChangesTheRule || Target.ChangesTheRule || Threshold.ChangesTheRule;

        /// <summary>
        /// OfType drops the null entries, leaving zero to four changes in action, priority, target,
        /// threshold order.
        /// </summary>
        public IEnumerable<ValueHistoryChange> HistoryChanges =>
            new ValueHistoryChange?[] { Action.HistoryChange, Priority.HistoryChange, Target.HistoryChange, Threshold.HistoryChange }
            .OfType<ValueHistoryChange>();

        /// <summary>
        /// For example, if only the target reason is TooLongResetToTheText, this yields just the
        /// target's history item.
        /// </summary>
        public IEnumerable<RuleChangedItem> ValuesTooLongForAnOverride =>
            (((RuleChangedItem HistoryItem, RuleValueReason Reason)[])[(RuleActionValue.HistoryItem, Action.Reason),
                (RulePriorityValue.HistoryItem, Priority.Reason),
                (RuleTargetValue.HistoryItem, Target.Reason),
                (RuleThresholdValue.HistoryItem, Threshold.Reason)])
            .Where(value => value.Reason == RuleValueReason.TooLongResetToTheText)
            .Select(value => value.HistoryItem);
    }
}
