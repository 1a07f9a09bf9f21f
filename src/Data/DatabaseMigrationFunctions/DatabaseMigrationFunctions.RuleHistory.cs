/*
 * Supports the upgrade step that adds rule change history and reports kept rule overrides.
 * HistoryChangeOf turns the reason chosen for one stored value into a history entry, and
 * RuleHistoryRowsOf wraps a revision's history changes into rows that share one correlation id.
 * InsertRuleHistoryRowsAsync writes those rows in parameterised INSERT statements of up to 1000
 * rows each, all stamped with one timestamp. LogReview reports the overrides kept as stored
 * values, first per rule value and then per origin. The RuleValueKind fields tie each of the four
 * values to its history item, its history text and a check of whether it fits an override column,
 * and SettingNameToGroup maps earlier setting names to their groups.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using CsvHelper;
using BrameRix.Data;
using BrameRix.Helpers;
using BrameRix.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using Newtonsoft.Json.Linq;

namespace BrameRix.Data.DatabaseMigrationFunctions;

public static partial class DatabaseMigrationFunctions
{
    #region Upgrade from v3.1.0 to v3.2.0

    /// <summary>
    /// One rule revision as the database stores it: the rule text, its values and their overrides.
    /// </summary>
    private sealed partial record StoredRuleValues(
        long Id,
        long SignatureId,
        long SignatureRev,
        string? SourceCode,
        string? Action,
        long? Priority,
        string? Target,
        SignatureThreshold? Threshold,
        string? ActionOverride,
        long? PriorityOverride,
        string? TargetOverride,
        SignatureThreshold? ThresholdOverride);

    /// <summary>
    /// The character set and collation of one of the rule columns; both are null for a column that
    /// holds no text.
    /// </summary>
    private sealed record RuleColumnCharacterSet(
        string ColumnName,
        string? CharacterSetName,
        string? CollationName);

    /// <summary>
    /// Writes the overrides that were kept as stored values, grouped by the rule value they concern,
    /// so the user can review each one in the rule editor and remove it there if it is not wanted.
    /// </summary>
    private static void LogReview(ILogger logger, List<ExplainedOverride> overrides)
    {
        // Grouping by history item and ordering by the enum key gives one log block per rule
        // value, in enum order. An empty list logs nothing at all.
        foreach (var group in overrides.GroupBy(o => o.Override.HistoryItem).OrderBy(g => g.Key))
        {
            // ValueName throws ArgumentOutOfRangeException for any item other than the four
            // override settings, so every override passed in must carry one of them.
            var value = ValueName(group.Key);
            var count = group.Count();
            // Overrides that match the latest user change are counted but not listed. For example,
            // 10 action overrides with 7 of origin RecordedUserChoice log 7 user choices and 3 for review.
            var unexplained = group.Where(o => o.Origin != OverrideOrigin.RecordedUserChoice).ToList();

            logger.LogInformation(
                "Migration v3.1.0 → v3.2.0: {Value}: {Count} stored value(s) that differ from the rule text " +
                "kept as overrides, so those rules deploy as before; {UserChoices} of them are the latest user " +
                "change of this value on record, {ForReview} are listed for review.",
                value, count, count - unexplained.Count, unexplained.Count);

            // Each remaining origin gets its own review line, in enum order. RecordedUserChoice never gets
            // here because it was filtered out above, and ReviewReason has no wording for it and
            // would throw.
            foreach (var byOrigin in unexplained.GroupBy(o => o.Origin).OrderBy(g => g.Key))
            {
                // An entry is the SID, plus the detail in parentheses when there is one. Distinct
                // merges identical entries, such as two revisions of one SID without detail, while
                // the logged Count still counts every override, so Count can exceed the number of
                // entries.
                var sids = byOrigin.Select(o => o.Detail is null
                    ? $"{o.Override.SignatureId}"
                    : $"{o.Override.SignatureId} ({o.Detail})")
                    .Distinct()
                    .ToList();

                // Shown is the smaller of the distinct entry count and
                // RuleValueOverridesMaxLoggedSids. With a cap of 50 and 120 entries, Shown is 50
                // and only the first 50 in grouping order are joined into the message.
                logger.LogInformation(
                    "Migration v3.1.0 → v3.2.0: review {Count} {Value} override(s) {Reason}. Remove one in the " +
                    "rule editor if it is not wanted. SIDs (first {Shown}): {Sids}",
                    byOrigin.Count(), value, ReviewReason(byOrigin.Key),
                    Math.Min(sids.Count, RuleValueOverridesMaxLoggedSids),
                    string.Join(", ", sids.Take(RuleValueOverridesMaxLoggedSids)));
            }
        }
    }

    /// <summary>
    /// Wording for the part of the log where the overrides are listed for review.
    /// </summary>
    private static string ReviewReason(OverrideOrigin origin) => origin switch
    {
        OverrideOrigin.HistoryDoesNotExplain => "that the change history does not explain: the latest user change of " +
            "this value on record set another value",
        OverrideOrigin.CarriedOverFromOlderRevision => "probably carried over from an older revision, as earlier " +
            "versions copied the stored values onto each new revision",
        OverrideOrigin.LeftByVendorEdit => "probably left by a vendor edit of the rule text, which earlier " +
            "versions did not apply to the stored values",
        OverrideOrigin.Unknown => "of unknown origin: no user change, older revision or edit of the rule text on " +
            "record explains them, so they may predate the change history (2.8.0) or have been set when the rule was " +
            "created",
        _ => throw new ArgumentOutOfRangeException(nameof(origin), origin, null)
    };

    /// <summary>
    /// Wording for a rule value in the log.
    /// </summary>
    private static string ValueName(RuleChangedItem historyItem) => historyItem switch
    {
        RuleChangedItem.ActionOverrideSettings => "action",
        RuleChangedItem.PriorityOverrideSettings => "priority",
        RuleChangedItem.TargetOverrideSettings => "target",
        RuleChangedItem.ThresholdOverrideSettings => "threshold",
        _ => throw new ArgumentOutOfRangeException(nameof(historyItem), historyItem, null)
    };

    /// <summary>
    /// The four rule values as the <c>RuleChanges</c> history writes them.
    /// </summary>
    private static Dictionary<RuleChangedItem, string> ValuesAsHistoryText(
        string? action,
        in long? priority,
        string? target,
        SignatureThreshold? threshold) =>
        new()
        {
            [RuleActionValue.HistoryItem] = RuleActionValue.AsHistoryText(action),
            [RulePriorityValue.HistoryItem] = RulePriorityValue.AsHistoryText(priority),
            [RuleTargetValue.HistoryItem] = RuleTargetValue.AsHistoryText(target),
            [RuleThresholdValue.HistoryItem] = RuleThresholdValue.AsHistoryText(threshold)
        };

    /// <summary>
    /// The history entry of one stored value, so that the history reads the override instead of the text when one
    /// is kept, and the text instead of the override when the text is taken.
    /// </summary>
    private static ValueHistoryChange? HistoryChangeOf(
        RuleChangedItem historyItem,
        RuleValueReason reason,
        string? storedAsText,
        string? overrideAsText) => reason switch
        {
            // Kept as override, or the text is unreadable and cannot stand in for the override anyway.
            RuleValueReason.KeptAsOverride => new ValueHistoryChange(historyItem, OldValue: null, overrideAsText),
            RuleValueReason.TextUnreadable when overrideAsText is not null => new ValueHistoryChange(
                historyItem, OldValue: null, overrideAsText),

            // The text is taken, so the history reads the stored value as the old one.
            RuleValueReason.ResetToTheText => new ValueHistoryChange(historyItem, storedAsText, NewValue: null),
            RuleValueReason.UnloadableResetToTheText => new ValueHistoryChange(historyItem, storedAsText, NewValue: null),
            RuleValueReason.TooLongResetToTheText => new ValueHistoryChange(historyItem, storedAsText, NewValue: null),

            // Nothing to change for this value.
            _ => null
        };

    /// <summary>
    /// The <c>RuleChanges</c> rows that recording the given decisions adds, for the revision the migration moves on to.
    /// </summary>
    private static IEnumerable<RuleHistoryRow> RuleHistoryRowsOf(
        StoredRuleValues rule,
        RuleValueDecisions decisions)
    {
        // One revision's changed attributes form one chain in the history.
        var correlationId = Guid.CreateVersion7();

        // All rows of this call share the one correlation id made above, even if the lazy sequence
        // is enumerated more than once. An empty HistoryChanges yields no rows.
        return decisions.HistoryChanges.Select(change =>
            new RuleHistoryRow(rule.SignatureId, rule.SignatureRev, correlationId, change));
    }

    /// <summary>
    /// Inserts the rows the migration adds to the <c>RuleChanges</c> history.
    /// </summary>
    private static async Task InsertRuleHistoryRowsAsync(
        BrameRixContext dbContext,
        List<RuleHistoryRow> rows,
        DateTime createdAt)
    {
        // Each row binds 9 values, so a full statement carries 1000 × 9 = 9000 parameters.
        // Chunk yields arrays of at most 1000 rows, and the last one may be shorter. An empty list
        // runs no statement.
        foreach (var rowsInStatement in rows.Chunk(RuleValueOverridesHistoryRowsPerInsert))
        {
            // Both lists are new for each statement, so placeholder numbering starts again at 0 in
            // every batch.
            var valueRows = new List<string>();
            var parameters = new List<object?>();

            foreach (var row in rowsInStatement)
            {
                // The order of these values must match the column list of the INSERT below. Every
                // row is recorded as a RuleRevisionUpdated change by RuleValueOverridesChangedBy, at the same
                // createdAt.
                object?[] values =
                [
                    row.SignatureId,
                    row.ChangesCorrelationId,
                    row.SignatureRev,
                    (int)RuleChangeType.RuleRevisionUpdated,
                    (int)row.Change.HistoryItem,
                    row.Change.OldValue,
                    row.Change.NewValue,
                    RuleValueOverridesChangedBy,
                    createdAt
                ];

                // The parameter count before this row's values are added is the index of its first
                // placeholder. The third row in a batch starts at 2 × 9 = 18 and gets "({18},
                // {19}, ..., {26})".
                valueRows.Add(BuildParameterPlaceholders(parameters.Count, values.Length));
                // Adding the values only after the placeholders are built keeps the next row's
                // first index correct. Swapping these two lines would shift every placeholder by
                // one row.
                parameters.AddRange(values);
            }

            // Only the placeholder text is joined into the SQL. FormattableStringFactory pairs the
            // {n} items with the parameters array, and ExecuteSqlAsync sends each value as a
            // database parameter, so null old or new values are written as NULL. Each batch runs
            // as its own statement.
            await dbContext.Database.ExecuteSqlAsync(FormattableStringFactory.Create(
                """
                INSERT INTO `RuleChanges`
                    (`SignatureId`, `ChangesCorrelationId`, `SignatureRev`, `ChangeType`, `ChangedItem`,
                     `OldValue`, `NewValue`, `CreatedBy`, `CreatedAt`)
                VALUES
                """ + " " + string.Join(", ", valueRows),
                parameters.ToArray()));
        }
    }

    /// <summary>
    /// Each setting name of earlier versions mapped to the group it belongs to from v3.2.0 on.
    /// </summary>
    private static readonly Dictionary<string, string> SettingNameToGroup = new(StringComparer.Ordinal)
    {
        // IndicatorsAlerting
        ["IndicatorsAlertingIsEnabled"]              = "IndicatorsAlerting",
        ["AlertOnOutboundConnectionsToMaliciousIPs"] = "IndicatorsAlerting",
        ["AlertOnInboundConnectionsFromMaliciousIPs"]= "IndicatorsAlerting",
        ["AlertOnDNSQueriesToMaliciousFQDNs"]        = "IndicatorsAlerting",
        ["AlertOnHttpRequestsToMaliciousFQDNs"]      = "IndicatorsAlerting",
        ["AlertOnTlsConnectionsToMaliciousFQDNs"]    = "IndicatorsAlerting",
        ["AlertOnMaliciousFilesDownloads"]           = "IndicatorsAlerting",
        ["AlertOnMaliciousFilesUploads"]             = "IndicatorsAlerting",
        ["DeleteExpiredIndicators"]                  = "IndicatorsAlerting",
        ["DeleteExpiredIndicatorsAfter"]             = "IndicatorsAlerting",

        // IdsRulesTransformation
        ["TransformRuleAction"]                          = "IdsRulesTransformation",
        ["TransformPriorityKeyword"]                     = "IdsRulesTransformation",
        ["TransformThresholdKeyword"]                    = "IdsRulesTransformation",
        ["TransformTargetKeyword"]                       = "IdsRulesTransformation",
        ["UseHeuristicsToSetTargetKeyword"]              = "IdsRulesTransformation",
        ["InjectUserAddedAttributesToRulesMetadataKeyword"] = "IdsRulesTransformation",
        ["InjectRuleIdToRulesMetadataKeyword"]           = "IdsRulesTransformation",
        ["InjectRuleUrlToRulesMetadataKeyword"]          = "IdsRulesTransformation",
        ["InjectCategoryToRulesMetadataKeyword"]         = "IdsRulesTransformation",
        ["InjectExtractedReferencesToRulesMetadataKeyword"] = "IdsRulesTransformation",
        ["TransformExternalNetToAny"]                    = "IdsRulesTransformation",

        // IdsRulesManagement
        ["DeleteExpiredRules"]                           = "IdsRulesManagement",
        ["DeleteExpiredRulesAfter"]                      = "IdsRulesManagement",

        // generic
        ["AppUpdatesCheckResults"]                       = "generic",

        // ClusterOperations
        ["PackageManagerTaskTimeoutSeconds"]             = "ClusterOperations",
        ["QuickOperationTimeoutSeconds"]                 = "ClusterOperations",
        ["LongOperationTimeoutSeconds"]                  = "ClusterOperations"
    };

    /// <summary>
    /// Columns of the IDSRules table, each paired with the column that overrides it.
    /// </summary>
    private static readonly (string SignatureColumn, string OverrideColumn)[] StringOverrideColumns =
    [
        (nameof(IDSRule.SignatureAction), nameof(IDSRule.SignatureActionOverride)),
        (nameof(IDSRule.SignatureTarget), nameof(IDSRule.SignatureTargetOverride)),
        (nameof(IDSRule.SignatureThreshold), nameof(IDSRule.SignatureThresholdOverride))
    ];

    /// <summary>
    /// Stand-in for "this revision carried no editing timestamp yet", older than any real value, so that the
    /// first revision that carries one is the one that counts.
    /// </summary>
    private static readonly DateTime TimestampNotYetSet = DateTime.MinValue;

    /// <summary>
    /// The action, in the rule value order of the <c>RuleChanges</c> history and of the migration log.
    /// </summary>
    private static readonly RuleValueKind<string> RuleActionValue = new(
        RuleChangedItem.ActionOverrideSettings,
        AsHistoryText: action => action,
        FitsAnOverride: FitsAnOverrideColumn);

    /// <summary>
    /// The priority, in the rule value order of the <c>RuleChanges</c> history and of the migration log.
    /// </summary>
    private static readonly RuleValueKind<long?> RulePriorityValue = new(
        RuleChangedItem.PriorityOverrideSettings,
        AsHistoryText: priority => priority?.ToString(),
        FitsAnOverride: _ => true);

    /// <summary>
    /// The target, in the rule value order of the <c>RuleChanges</c> history and of the migration log.
    /// </summary>
    private static readonly RuleValueKind<string> RuleTargetValue = new(
        RuleChangedItem.TargetOverrideSettings,
        AsHistoryText: target => target,
        FitsAnOverride: FitsAnOverrideColumn);

    /// <summary>
    /// The threshold, in the rule value order of the <c>RuleChanges</c> history and of the migration log.
    /// </summary>
    private static readonly RuleValueKind<SignatureThreshold?> RuleThresholdValue = new(
        RuleChangedItem.ThresholdOverrideSettings,
        AsHistoryText: threshold => threshold?.ToString(),
        FitsAnOverride: threshold => FitsAnOverrideColumn(
            System.Text.Json.JsonSerializer.Serialize(threshold)));

    /// <summary>
    /// The parameter placeholders of one row of values: ({first}, {first + 1}, ...).
    /// </summary>
    internal static string BuildParameterPlaceholders(int first, int count)
        => "(" + string.Join(", ", Enumerable.Range(first, count).Select(i => $"{{{i}}}")) + ")";

    /// <summary>
    /// Mirrors the Feeds table layout for the upgrade path so it doesn't depend on the live Feed class
    /// (which grows with every schema change).
    /// </summary>
    private sealed class FeedPaginationFields
    {
        /// <summary>
        /// Id, Name and Type are init-only, so they are set when the object is created and not
        /// changed afterwards. The settable properties are the pagination and download state that
        /// can be assigned later.
        /// </summary>
        public long Id { get; init; }
        public string Name { get; init; } = null!;
        public FeedType Type { get; init; }
        public int InitialDownloadRangeDays { get; set; }
        public int ItemsPerPage { get; set; }
        public InitialDownloadStatus InitialDownloadStatus { get; set; }
        /// <summary>
        /// CurrentPage, CurrentCollectionPath and LastDownloadedItemTimestamp are nullable, so a
        /// feed can hold no value for them.
        /// </summary>
        public int? CurrentPage { get; set; }
        public string? CurrentCollectionPath { get; set; }
        public long? LastDownloadedItemTimestamp { get; set; }
        public int ConsecutiveFailureCount { get; set; }
        /// <summary>
        /// HasDownloadErrorMessages is init-only, while InitializeDownloadErrorMessages can still
        /// be assigned after the object is created.
        /// </summary>
        public bool HasDownloadErrorMessages { get; init; }
        public bool InitializeDownloadErrorMessages { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }

    #endregion
}
