/*
 * Reads rule rows and stored edit history for an upgrade. One routine pairs each signature's
 * current values with the values recorded before each edit. The other runs a reason check on every
 * stored threshold override, groups SIDs by the reason text the check returns and logs each group
 * as a warning. Nothing here writes to the database, and the routines need no particular call
 * order.
 */
using BrameRix.Models;
using BrameRix.Services.IDSRuleService;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameRix.Data.DatabaseMigrationFunctions
{
    public static partial class DatabaseMigrationFunctions
    {
        /// <summary>
        /// Collects, per signature, the current revision's values and the
        /// values each recorded edit had before it was made.
        /// </summary>
        private static async Task<OriginEvidence> CollectOriginEvidenceAsync(List<long> sids, BrameRixContext dbContext, IDSRuleService parser)
        {
            // Both lists grow across all chunks and become lookups only at the end, so a SID with
            // no rule row or no history gives an empty sequence rather than a missing key.
            var revisionText = new List<RevisionText>();
            var textBeforeEdit = new List<TextBeforeEdit>();

            // Chunking limits each query to at most 1000 SIDs. An empty list runs no query and
            // returns two empty lookups.
            foreach (long[] some in sids.Chunk(RuleValueOverridesEvidenceSidsPerQuery))
            {
                var someSids = some.ToList();

                var rules = await dbContext.IDSRules
                    .Where(r => someSids.Contains(r.SignatureId))
                    .Select(r => new { r.SignatureId, r.SignatureRev, r.SignatureAction,
                                       r.SignaturePriority, r.SignatureTarget, r.SignatureThreshold })
                    .ToListAsync();
                // Current values go through the same text form as the pre-edit values below, so
                // both sides share one representation per SID and revision.
                revisionText.AddRange(rules.Select(r => new RevisionText(r.SignatureId, r.SignatureRev, ValuesAsHistoryText(r.SignatureAction, r.SignaturePriority, r.SignatureTarget, r.SignatureThreshold))));

                var historyEntries = await dbContext.RuleChanges
                    .Where(c => c.ChangedItem == RuleChangedItem.SourceCode && someSids.Contains(c.SignatureId))
                    .Select(c => new { c.SignatureId, c.SignatureRev, c.OldValue, c.CreatedAt })
                    .ToListAsync();

                // Each history row holds the whole earlier rule text. It is parsed back and
                // reduced to the same four values, giving one entry per edit, keyed by SID,
                // revision and time of the edit.
                foreach (var entry in historyEntries)
                {
                    var old = ReadRuleText(parser, entry.OldValue);
                    textBeforeEdit.Add(new TextBeforeEdit(entry.SignatureId, entry.SignatureRev, entry.CreatedAt,
                        ValuesAsHistoryText(old.Action, old.Priority, old.Target, old.Threshold)));
                }
            }

            return new OriginEvidence(revisionText.ToLookup(r => r.SignatureId), textBeforeEdit.ToLookup(e => e.SignatureId));
        }
        
        /// <summary>
        /// Logs, grouped by reason, the threshold overrides kept from an
        /// earlier version that Suricata 8 cannot load. Writes nothing.
        /// </summary>
        public static async Task CollectRuleValueOverridesKeptAsync(BrameRixContext dbContext, ILogger logger)
        {
            var rows = await dbContext.IDSRules
                .Where(r => r.SignatureThresholdOverride != null)
                .Select(r => new { r.SignatureId, r.SignatureThresholdOverride })
                .ToListAsync();

            // Rows whose reason is null can be loaded and are dropped. Ordinal key order keeps the
            // log order the same on every machine and culture.
            var kept = rows
                .Select(r => new { r.SignatureId, Reason = WhySuricata8CannotLoad(r.SignatureThresholdOverride) })
                .Where(r => r.Reason is not null)
                .GroupBy(r => r.Reason!, r => r.SignatureId)
                .OrderBy(g => g.Key, StringComparer.Ordinal);
                
            foreach (var group in kept)
            {
                // A SID can appear once per stored revision, so the listed SIDs are de-duplicated
                // while the count still counts rows. For example, SID 7 with two revisions gives a
                // count of 2 and one listed SID.
                List<long> sids = group.Distinct().ToList();

                // Shown is the number actually printed: with a cap of 10, 4 SIDs give 4 and 25
                // SIDs give 10.
                logger.LogWarning("Migration v3.1.0 → v3.2.0: {Count} threshold override(s) kept from an earlier version cannot be loaded by Suricata 8, and cannot be saved again unchanged: {Reason} Change or remove them in the rule editor. SIDs (first {Shown}): {Sids}",
                    group.Count(), group.Key, Math.Min(sids.Count, RuleValueOverridesMaxLoggedSids), 
                    string.Join(", ", sids.Take(RuleValueOverridesMaxLoggedSids)));
            }
        }

    }
}
