/*
 * Migrates each stored rule's action, priority, target and threshold to how this version stores
 * them, then reports the overrides it kept. ClassifyEveryRuleAsync walks the rule table in Id
 * order, one transaction per batch. For each rule, ReadRuleText pulls the text's values,
 * DecideRuleValues asks DecideValue about each column, and changed rules are written with history
 * rows. Resets, dropped values and unreadable rules are logged. It returns the Ids of rules with
 * unreadable text, and LogOverridesForReviewAsync takes that set to leave those rules out while
 * ExplainOverride explains every other kept override. LatestUserValueChanges is consulted by both
 * passes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.IDSRuleService;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameRix.Data.DatabaseMigrationFunctions;

public static partial class DatabaseMigrationFunctions
{
  private static async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlySet<long>> ClassifyEveryRuleAsync(BrameRix.Data.BrameRixContext dbContext, BrameRix.Services.IDSRuleService.IDSRuleService parser, LatestUserValueChanges latestUserChanges, int batchSize, Microsoft.Extensions.Logging.ILogger logger)
  {
    // One timestamp is taken for the whole run, so every rule written and every history row
    // inserted carries the same time.
    System.DateTime updatedAt = System.DateTime.UtcNow;
    System.Collections.Generic.List<StoredRuleValues> unreadableRules = new System.Collections.Generic.List<StoredRuleValues>();
    int rulesRead = 0;
    int rulesWritten = 0;
    // Keyset cursor: the first batch starts at the lowest Id above zero, and each later batch
    // starts after the last Id seen.
    long lastId = 0L;
    while (true)
    {
      System.Collections.Generic.List<StoredRuleValues> batch = await ReadRuleBatchAsync(dbContext, lastId, batchSize);
      // An empty batch ends the walk; an empty table therefore logs zero counts and returns an
      // empty set.
      if (batch.Count == 0)
        break;
      // This is the batch's highest Id only because ReadRuleBatchAsync orders by Id.
      lastId = batch[batch.Count - 1].Id;
      rulesRead += batch.Count;
      System.Collections.Generic.List<RuleHistoryRow> historyRows = new System.Collections.Generic.List<RuleHistoryRow>();
      System.Collections.Generic.List<long> actionResetSids = new System.Collections.Generic.List<long>();
      System.Collections.Generic.List<long> thresholdResetSids = new System.Collections.Generic.List<long>();
      System.Collections.Generic.List<string> valuesTooLongForAnOverride = new System.Collections.Generic.List<string>();
      // Each batch commits its rule updates and history rows together; a failure disposes the
      // transaction uncommitted, while earlier batches stay committed.
      await using (Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction transaction = await dbContext.Database.BeginTransactionAsync())
      {
        foreach (StoredRuleValues rule in batch)
        {
          RuleTextValues text = ReadRuleText(parser, rule.SourceCode);
          RuleValueDecisions decisions = DecideRuleValues(rule, text, latestUserChanges);
          // Rules whose decisions change nothing are neither written nor given history, which is
          // why the summary counts them as read minus written.
          if (decisions.ChangesTheRule)
          {
            await WriteRuleValuesAsync(dbContext, rule.Id, decisions, updatedAt);
            historyRows.AddRange(RuleHistoryRowsOf(rule, decisions));
            ++rulesWritten;
          }
          // A rule is recorded as unreadable whether or not it was written, so the returned set
          // covers every rule with unreadable text.
          if (!text.IsParsed)
            unreadableRules.Add(rule);
          if (decisions.Action.Reason == RuleValueReason.ResetToTheText)
            actionResetSids.Add(rule.SignatureId);
          if (decisions.Threshold.Reason == RuleValueReason.UnloadableResetToTheText)
            thresholdResetSids.Add(rule.SignatureId);
          // Each entry reads "{SID} ({value name})", one per value of this rule that was dropped.
          valuesTooLongForAnOverride.AddRange(decisions.ValuesTooLongForAnOverride.Select(historyItem => $"{rule.SignatureId} ({ValueName(historyItem)})"));
        }
        // History rows for the whole batch go in with one call, before the commit, so a rule is
        // never updated without its history.
        await InsertRuleHistoryRowsAsync(dbContext, historyRows, updatedAt);
        await transaction.CommitAsync();
      }
      // Logging happens only after the commit, so every SID reported here was actually stored.
      LogActionsResetToTheText(logger, actionResetSids);
      LogThresholdsResetToTheText(logger, thresholdResetSids);
      LogValuesTooLongForAnOverride(logger, valuesTooLongForAnOverride);
      Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(logger, "Migration v3.1.0 → v3.2.0: classified {Read} rule(s) so far, {Written} written.", rulesRead, rulesWritten);
    }
    Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(logger, "Migration v3.1.0 → v3.2.0: classified {Read} rule(s): {Written} written, {Unchanged} already stored as this version stores them, {Unreadable} with a text that could not be read.", rulesRead, rulesWritten, rulesRead - rulesWritten, unreadableRules.Count);
    LogUnreadableRules(logger, unreadableRules);
    // Returns row Ids, not SIDs, because LogOverridesForReviewAsync matches them against each kept
    // override's RuleId.
    return unreadableRules.Select(r => r.Id).ToHashSet();
  }

  private static System.Threading.Tasks.Task<System.Collections.Generic.List<StoredRuleValues>> ReadRuleBatchAsync(BrameRix.Data.BrameRixContext dbContext, long afterId, int batchSize)
  {
    // Ordering by Id before Take makes batches disjoint and contiguous, so no rule is skipped or
    // read twice across batches.
    IQueryable<IDSRule> source = dbContext.IDSRules.Where(r => r.Id > afterId).OrderBy(r => r.Id).Take(batchSize);
    // Only the columns the decisions need are read, projected into StoredRuleValues rather than
    // loaded as tracked entities; updates go through WriteRuleValuesAsync by Id.
    IQueryable<StoredRuleValues> query = source.Select(r => new StoredRuleValues(
      r.Id,
      r.SignatureId,
      r.SignatureRev,
      r.SignatureSourceCode,
      r.SignatureAction,
      r.SignaturePriority,
      r.SignatureTarget,
      r.SignatureThreshold,
      r.SignatureActionOverride,
      r.SignaturePriorityOverride,
      r.SignatureTargetOverride,
      r.SignatureThresholdOverride));
    return query.ToListAsync(new System.Threading.CancellationToken());
  }

  private static void LogActionsResetToTheText(Microsoft.Extensions.Logging.ILogger logger, System.Collections.Generic.List<long> sids)
  {
    // Chunk logs every SID across as many entries as needed, each holding at most
    // RuleValueOverridesMaxLoggedSids; an empty list logs nothing.
    foreach (long[] block in sids.Chunk(RuleValueOverridesMaxLoggedSids))
    {
      Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(logger, "Migration v3.1.0 → v3.2.0: {Count} rule(s) now deploy their rule text's action: the latest change of their action was a bulk \"Reset To Default\", and the text's action has changed since. SIDs: {Sids}", block.Length, string.Join<long>(", ", block));
    }
  }

  private static void LogThresholdsResetToTheText(Microsoft.Extensions.Logging.ILogger logger, System.Collections.Generic.List<long> sids)
  {
    foreach (long[] block in sids.Chunk(RuleValueOverridesMaxLoggedSids))
    {
      Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(logger, "Migration v3.1.0 → v3.2.0: {Count} rule(s) now deploy their rule text's threshold: their stored threshold could not be loaded by Suricata 8, and is kept in each rule's change history. SIDs: {Sids}", block.Length, string.Join<long>(", ", block));
    }
  }

  private static void LogValuesTooLongForAnOverride(Microsoft.Extensions.Logging.ILogger logger, System.Collections.Generic.List<string> sidsAndValues)
  {
    foreach (string[] block in sidsAndValues.Chunk(RuleValueOverridesMaxLoggedSids))
    {
      Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(logger, "Migration v3.1.0 → v3.2.0: {Count} stored value(s) were dropped instead of kept as overrides, because each is longer than the {MaxLength} characters an override holds (a threshold counted as the JSON it is stored as): these rules now deploy their rule text's value, and each dropped value is kept in its rule's change history. Review them in the rule editor. SIDs: {Sids}", block.Length, MigratedDeploymentTemplateNameMaxLength, string.Join(", ", block));
    }
  }

  private static void LogUnreadableRules(Microsoft.Extensions.Logging.ILogger logger, System.Collections.Generic.List<StoredRuleValues> rules)
  {
    if (rules.Count == 0)
      return;
    // The count covers every unreadable rule, but only the first RuleValueOverridesMaxLoggedSids
    // SIDs are listed, and {Shown} says how many.
    Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(logger, "Migration v3.1.0 → v3.2.0: the text of {Count} rule(s) could not be read, so their stored priority, target and threshold were kept as overrides, and their action too when the rule header could not be read either: these rules deploy as before, except for a value too long for an override, listed above. Review them. SIDs (first {Shown}): {Sids}", rules.Count, System.Math.Min(rules.Count, RuleValueOverridesMaxLoggedSids), string.Join<long>(", ", rules.Take(RuleValueOverridesMaxLoggedSids).Select(r => r.SignatureId)));
  }

  /// <summary>
  /// Reads what the saved rule text says about its action, priority, target and threshold.
  /// </summary>
  private static RuleTextValues ReadRuleText(BrameRix.Services.IDSRuleService.IDSRuleService parser, string sourceCode)
  {
    // With no text, nothing is readable, not even the action, so every stored value is judged as
    // if the text were unreadable.
    if (string.IsNullOrWhiteSpace(sourceCode))
      return new RuleTextValues(false, null, new long?(), null, null);
    ServiceResponse<(IDSRule, System.Collections.Generic.ICollection<RuleAttribute>, Amazon.NetworkFirewall.Model.StatefulRule)> serviceResponse = parser.ParseIDSRule(sourceCode, false);
    if (serviceResponse.Success)
    {
      IDSRule rule = serviceResponse.Data.Item1;
      return new RuleTextValues(true, rule.SignatureAction, rule.SignaturePriority, rule.SignatureTarget, rule.SignatureThreshold);
    }
    // When the full parse fails, only the action is recovered, from a leading action word followed
    // by whitespace; for "rejectboth tcp ..." the match backtracks past "reject" to "rejectboth",
    // since "reject" alone is not followed by whitespace.
    ServiceResponse<System.Collections.Generic.ICollection<System.Collections.Generic.IDictionary<string, string>>> actionMatch = parser.MatchPattern(sourceCode, "^(?<action>" + "pass" + "|" + "drop" + "|" + "reject" + "|" + "alert" + "|" + "rejectsrc" + "|" + "rejectdst" + "|" + "rejectboth" + ")\\s+", new System.Collections.Generic.List<string>(1)
    {
      "action"
    });
    string action = actionMatch.Success ? System.Linq.Enumerable.First<System.Collections.Generic.IDictionary<string, string>>(actionMatch.Data)["action"] : null;
    // IsParsed stays false even when an action was found, so priority, target and threshold count
    // as unreadable while the action may still be readable.
    return new RuleTextValues(false, action, new long?(), null, null);
  }

  /// <summary>
  /// Works out, one by one, what this version stores in each of a rule's columns, from the stored value, the text and
  /// the rule's change history.
  /// </summary>
  private static RuleValueDecisions DecideRuleValues(StoredRuleValues rule, RuleTextValues text, LatestUserValueChanges latestUserChanges)
  {
    // The action is readable whenever ReadRuleText found one, the other columns only on a full
    // parse. Only the action consults the bulk-reset history. Only the threshold gets the Suricata
    // 8 check, run lazily and only for a stored non-null threshold.
    return new RuleValueDecisions(DecideValue<string>(RuleActionValue, rule.Action, text.Action, rule.ActionOverride, text.Action != null, latestUserChanges.ActionWasLastResetToTheText(rule.SignatureId), () => false), DecideValue<long?>(RulePriorityValue, rule.Priority, text.Priority, rule.PriorityOverride, text.IsParsed, false, () => false), DecideValue<string>(RuleTargetValue, rule.Target, text.Target, rule.TargetOverride, text.IsParsed, false, () => false), DecideValue<SignatureThreshold>(RuleThresholdValue, rule.Threshold, text.Threshold, rule.ThresholdOverride, text.IsParsed, false, () => rule.Threshold != null && WhySuricata8CannotLoad(rule.Threshold) != null));
  }

  /// <summary>
  /// Decides what one value should be: nothing to change, the text's value, or an override - and why.
  /// </summary>
  private static ValueDecision<T> DecideValue<T>(RuleValueKind<T> kind, T stored, T text, T existingOverride, bool textIsReadable, bool lastUserChangeFollowsTheText, System.Func<bool> suricata8CannotLoadStored)
  {
    // Stored and text values are compared through their history forms, so thresholds compare by
    // content rather than by object identity.
    string storedForm = kind.AsHistoryText(stored);
    string textForm = kind.AsHistoryText(text);
    T noOverride = default (T);
    // An existing override wins over every other rule, even unreadable text; the deployed base is
    // the text's value when readable, otherwise the stored one.
    if (existingOverride != null)
      return Deliberate(textIsReadable ? text : stored, existingOverride, RuleValueReason.OverrideAlreadySet);
    if (!textIsReadable)
    {
      // With unreadable text a stored value must become an override to keep deploying as before;
      // with no stored value there is nothing to keep.
      if (!HasNoValue(storedForm))
        return KeepAsOverride(stored, RuleValueReason.TextUnreadable);
      return Deliberate(stored, noOverride, RuleValueReason.TextUnreadable);
    }
    if (storedForm == textForm)
      return Deliberate(text, noOverride, RuleValueReason.MatchesText);
    // When HasNoValue holds for both differing forms, the reason is TextChangedSinceTheEdit; when
    // the text has a value, the empty stored value gives way to it as ResetToTheText.
    if (HasNoValue(storedForm))
      return Deliberate(text, noOverride, HasNoValue(textForm) ? RuleValueReason.TextChangedSinceTheEdit : RuleValueReason.ResetToTheText);
    if (lastUserChangeFollowsTheText)
      return Deliberate(text, noOverride, RuleValueReason.ResetToTheText);
    // The loadability check runs only after every earlier case has passed and only when the text
    // has a value to fall back on; an unloadable stored threshold facing an empty text value is
    // kept as an override instead.
    if (!HasNoValue(textForm) && suricata8CannotLoadStored())
      return Deliberate(text, noOverride, RuleValueReason.UnloadableResetToTheText);
    // Anything left has readable text and a stored value that differs from it without being reset.
    return KeepAsOverride(text, RuleValueReason.KeptAsOverride);

    // The rule takes the given value and override; it changes when either differs from what is
    // stored, and the history entry follows from the reason.
    ValueDecision<T> Deliberate(T value, T @override, RuleValueReason reason) => new ValueDecision<T>(
      value,
      @override,
      reason,
      kind.AsHistoryText(value) != storedForm || kind.AsHistoryText(@override) != kind.AsHistoryText(existingOverride),
      HistoryChangeOf(kind.HistoryItem, reason, storedForm, kind.AsHistoryText(@override)));

    // The rule takes the given value and keeps the stored value as its override, unless the stored
    // value is too long for an override: then it is dropped and kept in the history only.
    ValueDecision<T> KeepAsOverride(T value, RuleValueReason reason) => kind.FitsAnOverride(stored)
      ? Deliberate(value, stored, reason)
      : Deliberate(value, noOverride, RuleValueReason.TooLongResetToTheText);
  }

  /// <summary>
  /// Whether a value's stored form fits what an override can hold. A null form fits: there is no value to outgrow it.
  /// </summary>
  private static bool FitsAnOverrideColumn(string storedForm)
  {
    // The limit is inclusive: a form exactly MigratedDeploymentTemplateNameMaxLength characters
    // long fits, one character more does not.
    if (storedForm != null)
      return storedForm.Length <= MigratedDeploymentTemplateNameMaxLength;
    return true;
  }

  /// <summary>
  /// Why Suricata refuses to load some thresholds, in the same words the rule editor's validation gives for one -
  /// or null when the threshold is one it can load. Run on the stored numbers the way the rule editor runs them on a
  /// submitted form.
  /// </summary>
  private static string? WhySuricata8CannotLoad(SignatureThreshold threshold)
  {
    // A backoff threshold is validated with its multiplier and no seconds; every other type with
    // its seconds and no multiplier.
    bool isBackoff = threshold.Type == "backoff";
    SignatureThresholdInputDto input = new SignatureThresholdInputDto()
    {
      Type = threshold.Type,
      Track = threshold.Track,
      Seconds = isBackoff ? new long?() : threshold.Seconds,
      Count = threshold.Count,
      Multiplier = isBackoff ? threshold.Multiplier : new long?()
    };
    List<ValidationResult> results = new List<ValidationResult>();
    // Passing true for validateAllProperties runs every validation attribute on the DTO, not only
    // the required-field checks.
    if (!Validator.TryValidateObject(input, new ValidationContext(input), results, true))
      return string.Join(" ", results.Select<ValidationResult, string>(p => p.ErrorMessage));
    return null;
  }

  /// <summary>
  /// Logs the overrides this migration kept, so a deployment that changed is reviewed and one that did not is known to
  /// have stayed the same. Rules whose text could not be read are left out.
  /// 
  /// An override that equals what the user's latest change of that value stored is deliberate; one that differs was
  /// changed mid-revision. Otherwise the saved texts tell whether it was carried over from an older revision or left by
  /// a vendor's edit of the text.
  /// </summary>
  private static async System.Threading.Tasks.Task LogOverridesForReviewAsync(BrameRix.Data.BrameRixContext dbContext, BrameRix.Services.IDSRuleService.IDSRuleService parser, LatestUserValueChanges latestUserChanges, System.Collections.Generic.IReadOnlySet<long> unreadableRuleIds, Microsoft.Extensions.Logging.ILogger logger)
  {
    System.Collections.Generic.List<KeptOverride> storedOverrides = await dbContext.GetOverridesFromConfigurationAsync();
    // Rules with unreadable text are left out here because their overrides were forced by the
    // unreadable text and are already logged by LogUnreadableRules.
    System.Collections.Generic.List<KeptOverride> keptOverrides = storedOverrides.Where(kept => !unreadableRuleIds.Contains(kept.RuleId)).ToList();
    // Returning here skips the evidence query entirely when no override needs review.
    if (keptOverrides.Count == 0)
      return;
    // Evidence is loaded only for SIDs whose override has no latest user change, each SID once;
    // these are exactly the overrides that reach the evidence lookups in ExplainOverride.
    System.Collections.Generic.List<long> sidsWithoutLatestChange = keptOverrides
      .Where(kept => !latestUserChanges.TryGetLatest(kept.SignatureId, kept.HistoryItem, out string _))
      .Select(kept => kept.SignatureId)
      .Distinct()
      .ToList();
    OriginEvidence evidence = await CollectOriginEvidenceAsync(sidsWithoutLatestChange, dbContext, parser);
    LogReview(logger, keptOverrides.Select(kept => ExplainOverride(kept, latestUserChanges, evidence)).ToList());
  }

  private static ExplainedOverride ExplainOverride(KeptOverride kept, LatestUserValueChanges latestUserChanges, OriginEvidence evidence)
  {
    string backIn;
    if (latestUserChanges.TryGetLatest(kept.SignatureId, kept.HistoryItem, out backIn))
    {
      // Example: a latest change that stored "drop" explains an override of "drop" as deliberate,
      // but an override of "alert" as changed mid-revision.
      OverrideOrigin origin = backIn == kept.Value ? OverrideOrigin.RecordedUserChoice : OverrideOrigin.HistoryDoesNotExplain;
      return new ExplainedOverride(kept, origin, null);
    }
    // Among earlier revisions whose text gave the same value, the newest one is named; later
    // revisions and the current one are excluded.
    RevisionText revisionText = evidence.Revisions[kept.SignatureId].Where<RevisionText>((Func<RevisionText, bool>) (r => r.SignatureRev < kept.SignatureRev && r.Values[kept.HistoryItem] == kept.Value)).MaxBy<RevisionText, long>((Func<RevisionText, long>) (r => r.SignatureRev));
    if (revisionText != null)
      return new ExplainedOverride(kept, OverrideOrigin.CarriedOverFromOlderRevision, $"revision {revisionText.SignatureRev}");
    // Only texts saved before an edit within the same revision count, and the latest such edit's
    // date is reported, in invariant culture so the log format never varies.
    TextBeforeEdit textBeforeEdit = evidence.TextsBeforeEdits[kept.SignatureId].Where<TextBeforeEdit>((Func<TextBeforeEdit, bool>) (e => e.SignatureRev == kept.SignatureRev && e.Values[kept.HistoryItem] == kept.Value)).MaxBy<TextBeforeEdit, DateTime>((Func<TextBeforeEdit, DateTime>) (e => e.EditedAt));
    if (textBeforeEdit != null)
      return new ExplainedOverride(kept, OverrideOrigin.LeftByVendorEdit, "edited " + textBeforeEdit.EditedAt.ToString("yyyy-MM-dd", (IFormatProvider) System.Globalization.CultureInfo.InvariantCulture));
    // Unknown when no latest user change, older revision or earlier text explains the value.
    return new ExplainedOverride(kept, OverrideOrigin.Unknown, null);
  }
}
