/*
 * Private immutable records for this migration step. A kept override is wrapped with its origin
 * and detail. Revision texts and pre-edit texts are grouped into long-keyed lookups as evidence.
 * History rows pair a signature revision and correlation id with one value change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrameRix.Models;

namespace BrameRix.Data.DatabaseMigrationFunctions
{
    public static partial class DatabaseMigrationFunctions
    {
        /// <summary>
        /// Being records, two kept overrides are equal only when all five values match.
        /// </summary>
        private sealed record KeptOverride(long RuleId, long SignatureId, 
            long SignatureRev, RuleChangedItem HistoryItem, string Value);
        private sealed record ExplainedOverride(KeptOverride Override,
            OverrideOrigin Origin, string Detail);
        private sealed record RevisionText(long SignatureId, long SignatureRev,
            IReadOnlyDictionary<RuleChangedItem, string> Values);

        private sealed record TextBeforeEdit(long SignatureId, long SignatureRev,
            DateTime EditedAt, IReadOnlyDictionary<RuleChangedItem, string> Values);

        /// <summary>
        /// A lookup gives an empty sequence for an absent key, so missing evidence needs no null
        /// check.
        /// </summary>
        private sealed record OriginEvidence(ILookup<long, RevisionText> Revisions,
            ILookup<long, TextBeforeEdit> TextsBeforeEdits);

        /// <summary>
        /// Either value may be null.
        /// </summary>
        private sealed record ValueHistoryChange(RuleChangedItem HistoryItem,
            string? OldValue, string? NewValue);
        private sealed record RuleHistoryRow(long SignatureId, long SignatureRev, 
            Guid ChangesCorrelationId, ValueHistoryChange Change);
    }
}
