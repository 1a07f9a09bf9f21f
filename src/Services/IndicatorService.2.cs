/*
 * Stores, searches and maintains indicator records and their attributes through an Entity
 * Framework Core context. Ingest runs from ImportIndicatorsFromFileAsync or a direct caller into
 * CreateIndicatorsAsync. That method normalises and de-duplicates the values and passes batches of
 * up to 10,000 to AddOrUpdateIndicatorInDbAsync, where status, score, expiry and sources are
 * resolved and each batch is saved. Searches share BuildInidcatorsSearchQuery and
 * ApplyOrderByToIndicatorQuery, and bulk status or delete actions reuse them through
 * GetIndicatorsSearchQueryAsync. All data access goes through the one injected context, so the
 * ingest and bulk-update paths clear its change tracker to drop leftover tracked entities. Most
 * methods catch exceptions and return a failed ServiceResponse rather than throwing.
 */
using BrameRix.Data;
using BrameRix.Dtos.IndicatorsDtos;
using BrameRix.Dtos.PublicAPI.v1.IndicatorsDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Models.QueryBuilder;
using BrameRix.Models.QueryBuilder.QueryBuilderRuleModel;
using BrameRix.Services.Interfaces;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Serilog.Context;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace BrameRix.Services
{
    /// <summary>
    /// Holds no state of its own beyond the injected context, clock and logger, so successive calls
    /// on one instance see each other's tracked entities through the shared context.
    /// </summary>
    public class IndicatorService : IIndicatorService
    {
        /// <summary>
        /// Entities tracked by one method stay tracked for the next call on the same instance until
        /// a save or ChangeTracker.Clear deals with them, which is why the ingest and bulk-update
        /// paths clear the tracker.
        /// </summary>
        private BrameRixContext _dbcontext;
        /// <summary>
        /// Supplies UtcNow and MaxValue for timestamps and computed expiry in the ingest and update
        /// paths; ExpireExpiredIndicatorAsync and DeleteExpiredIndicatorAsync compare against
        /// DateTime.UtcNow directly instead.
        /// </summary>
        private readonly IDateTimeProvider _dateTimeProvider;
        private readonly ILogger<IndicatorService> _logger;


        public IndicatorService(BrameRixContext dbcontext, IOptions<AppConfig> options, IDateTimeProvider dateTimeProvider, ILogger<IndicatorService> logger)
        {
            _dbcontext = dbcontext;
            _dateTimeProvider = dateTimeProvider;
            _logger = logger;
        }

        /// <summary>
        /// Create Indicators
        /// </summary>
        /// <param name="indicators"></param>
        /// <param name="status"></param>
        /// <param name="score"></param>
        /// <param name="expireAfter"></param>
        /// <returns>ServiceResponse</returns>
        public async Task<ServiceResponse<CreateIndicatorsOutputDto>> CreateIndicatorsAsync(ICollection<KeyValuePair<Indicator, ICollection<IndicatorAttribute>>> indicators, IndicatorStatus? status, long? score, long? expireAfter, string sourceName)
        {
            // Normalises every incoming value, keeps the first entry per value, and feeds the
            // result to AddOrUpdateIndicatorInDbAsync in batches, summing the added, updated and
            // skipped counts. Each batch is saved by the callee, so when batch 3 of 5 fails,
            // batches 1 and 2 stay in the database while the call still returns failure. The
            // status, score, expireAfter and sourceName arguments are only fallbacks, used where
            // an indicator lacks its own valid value.
            try
            {
                _logger.LogDebug("Running CreateIndicatorsAsync with {Count} indicators.", indicators.Count);
                // Counts start at zero and grow only from successful batches; on a failure they
                // are discarded and only the error is returned.
                var outputDto = new CreateIndicatorsOutputDto { AddedIndicators = 0, UpdatedIndicators = 0, SkippedIndicators = 0 };
                foreach (var item in indicators)
                {
                    // Trims and lower-cases the caller's own Indicator objects in place, so "
                    // Example.COM " becomes "example.com" for the caller too.
                    // AddOrUpdateIndicatorInDbAsync matches stored values by exact equality, so
                    // values arriving from here are already in the stored form. A null Value stays
                    // null through the null-conditional chain.
                    item.Key.Value = item.Key?.Value?.Trim().ToLower();
                }

                // Groups by the normalised value and keeps the first entry of each group,
                // attributes included; later duplicates are dropped whole rather than merged. With
                // inputs "A.com" scored 9 and "a.com " scored 2, only the score-9 entry survives.
                // This must follow normalisation, otherwise the two would be treated as different
                // indicators.
                var indicatorsDeduplicated = indicators
                                            .GroupBy(x => x.Key.Value)
                                            .Select(g => g.First())
                                            .ToList();

                // Chunk yields arrays of at most 10,000 entries, so 25,000 unique values become
                // batches of 10,000, 10,000 and 5,000. The sequence is deferred, so
                // batches.Count() in the log below walks it again each time to report the total of
                // 3.
                var batches = indicatorsDeduplicated.Chunk(10000);
                _logger.LogDebug("started adding Indicators into database");
                int currentBatchNumber = 1;
                foreach (var batch in batches)
                {
                    _logger.LogDebug("Adding {Count} indicators from batch {CurrentBatchNumber}/{TotalNumberOfBatches} ...", batch.Length, currentBatchNumber, batches.Count());
                    // Each call looks up, adds or updates and saves one batch, returning its own
                    // three counts; batches run one after another on the same context.
                    var batchAddResult = await AddOrUpdateIndicatorInDbAsync(batch, status, score, expireAfter, sourceName);
                    if (batchAddResult.Success)
                    {
                        outputDto.AddedIndicators += batchAddResult.Data.addedIndicators;
                        outputDto.UpdatedIndicators += batchAddResult.Data.updatedIndicators;
                        outputDto.SkippedIndicators += batchAddResult.Data.skippedIndicators;
                    }
                    else
                    {
                        // A failed batch can leave added or attached entities pending in the
                        // tracker; clearing drops them so no later SaveChangesAsync on this
                        // context writes half a batch. Batches saved before the failure are not
                        // rolled back.
                        _dbcontext.ChangeTracker.Clear();
                        // The batch's description is passed through, so a missing-score or
                        // missing-expiry message that the callee reports as BadRequest reaches the
                        // caller as that same text under BackendError.
                        return new ServiceResponse<CreateIndicatorsOutputDto>(false, ResponseStatus.BackendError, batchAddResult.Description);
                    }
                    currentBatchNumber++;
                }
                _logger.LogDebug("finished adding Indicators into database");

                // Every saved batch leaves its entities tracked; clearing frees them and keeps
                // later Attach calls on this context from meeting an already-tracked instance with
                // the same key, which EF Core rejects.
                _dbcontext.ChangeTracker.Clear();

                _logger.LogDebug("Exiting CreateIndicatorsAsync successfully");
                return new ServiceResponse<CreateIndicatorsOutputDto>(true, ResponseStatus.Ok, outputDto);
            }
            catch (Exception exc)
            {
                _logger.LogError(exc, "Error in CreateIndicatorsAsync: {Msg}", exc.Message);
                _logger.LogDebug(exc.ToString());
                return new ServiceResponse<CreateIndicatorsOutputDto>(false, ResponseStatus.BackendError, "Unexpected error encountered while Importing indicators from file.");
            }
        }

        /// <summary>
        /// Reads every uploaded file line by line, keeps lines that are neither blank nor comments,
        /// and ingests the distinct remainder as bare indicator values through
        /// CreateIndicatorsAsync. The given status, score, expiry and source act as fallbacks. All
        /// lines from all files are held in memory at once before any database work starts.
        /// </summary>
        public async Task<ServiceResponse<ImportIndicatorsFromFileOutputDto>> ImportIndicatorsFromFileAsync(ICollection<IFormFile> files, IndicatorStatus status, long score, long expireAfter, string sourceName)
        {

            try
            {
                _logger.LogDebug("Running ImportIndicatorsFromFileAsync with {Count} Indicators Files", files.Count);
                var outputDto = new ImportIndicatorsFromFileOutputDto { AddedIndicators = 0, UpdatedIndicators = 0, SkippedIndicators = 0 };
                _logger.LogDebug("iterating over input files to read them.");
                Collection<string> filesLines = new();
                foreach (IFormFile file in files)
                {
                    _logger.LogDebug("working on File: {FileName}", file.FileName);
                    using (var reader = new StreamReader(file.OpenReadStream()))
                    {
                        // Peek returns -1 at end of stream, so the loop stops after the last line;
                        // each line is trimmed before it is stored, so "  example.org  " is kept
                        // as "example.org".
                        while (reader.Peek() >= 0)
                            filesLines.Add((await reader.ReadLineAsync()).Trim());
                    }
                }

                // Drops empty lines and lines starting with # or //, which works for indented
                // comments only because lines were trimmed already. Distinct here is exact and
                // case-sensitive: "Example.org" and "example.org" both pass and are collapsed
                // later by the lower-casing and grouping in CreateIndicatorsAsync.
                var indicatorsLinesList = filesLines
                                        .Where(line => !string.IsNullOrWhiteSpace(line) && !line.StartsWith('#') && !line.StartsWith(@"//"))
                                        .Distinct()
                                        .ToList();

                // Each line becomes an Indicator with only Value set and an empty attribute array.
                // Score, status, expiry and source therefore come from the arguments wherever the
                // Indicator defaults fall outside what AddOrUpdateIndicatorInDbAsync accepts as
                // set.
                var indicators = indicatorsLinesList.Select(i => new KeyValuePair<Indicator, ICollection<IndicatorAttribute>>(new Indicator { Value = i }, Array.Empty<IndicatorAttribute>())).ToList();

                var result = await CreateIndicatorsAsync(indicators, status, score, expireAfter, sourceName);
                if (!result.Success)
                {
                    // The description from CreateIndicatorsAsync is not passed on; every failure
                    // there produces this same generic message.
                    return new ServiceResponse<ImportIndicatorsFromFileOutputDto>(false, ResponseStatus.BackendError, "Unexpected error encountered while importing Indicators from files.");
                }
                _logger.LogDebug("saving changes to database");
                await _dbcontext.SaveChangesAsync();
                // These counts come straight from CreateIndicatorsAsync, already summed over all
                // batches.
                outputDto.AddedIndicators = result.Data.AddedIndicators;
                outputDto.UpdatedIndicators = result.Data.UpdatedIndicators;
                outputDto.SkippedIndicators = result.Data.SkippedIndicators;
                _logger.LogDebug("Exiting ImportIndicatorsFromFileAsync successfully");
                return new ServiceResponse<ImportIndicatorsFromFileOutputDto>(true, ResponseStatus.Ok, outputDto);
            }
            catch (Exception exc)
            {
                _logger.LogError(exc, "Error in ImportIndicatorsFromFileAsync: {Msg}", exc.Message);
                _logger.LogDebug(exc.ToString());
                return new ServiceResponse<ImportIndicatorsFromFileOutputDto>(false, ResponseStatus.BackendError, "Unexpected error encountered while importing Indicators from files.");
            }
        }

        /// <summary>
        /// Processes one batch. It fetches all stored indicators whose Value is in the batch in a
        /// single query, then adds each item as a new indicator with sources and attributes,
        /// updates the stored one, or counts it as skipped. Everything is saved with one
        /// SaveChangesAsync at the end. Values must already be normalised because matching is by
        /// exact equality. Any item missing a usable score or expiry stops the whole batch before
        /// the save.
        /// </summary>
        internal async Task<ServiceResponse<(long addedIndicators, long updatedIndicators, long skippedIndicators)>> AddOrUpdateIndicatorInDbAsync(ICollection<KeyValuePair<Indicator, ICollection<IndicatorAttribute>>> indicatorsBatch, IndicatorStatus? status, long? score, long? expireAfter, string sourceName)
        {
            try
            {
                _logger.LogTraceIfDebugBuild("Running AddOrUpdateIndicatorInDbAsync");
                List<string> indicatorsValues = indicatorsBatch.Select(x => x.Key.Value).ToList();
                // AsNoTracking with Include loads each stored indicator and its attributes
                // detached; the loop attaches an indicator only when it reaches it. Contains over
                // the value list keeps this to one database query per batch instead of one per
                // item.
                var dbIndicators = await _dbcontext.Indicators.AsNoTracking()
                    .Where(i => indicatorsValues.Contains(i.Value))
                    .Include(i => i.IndicatorAttributes)
                    .ToListAsync();
                long addedIndicators = 0;
                long updatedIndicators = 0;
                long skippedIndicators = 0;
                foreach (var (indicator, indicatorAttrs) in indicatorsBatch)
                {
                    var dbIndicator = dbIndicators.Where(i => i.Value == indicator.Value).FirstOrDefault();
                    // Status precedence is: the item's own status unless it is Unknown; then the
                    // status argument unless it is null or Unknown; then Enabled for a new
                    // indicator or one stored as Expired; otherwise the stored status. So
                    // re-ingesting a stored Expired indicator with no status anywhere revives it
                    // as Enabled, while a stored Disabled one stays Disabled.
                    var newStatus = indicator.Status != IndicatorStatus.Unknown ? indicator.Status : status.HasValue && status != IndicatorStatus.Unknown ? status.Value : dbIndicator == null || dbIndicator.Status == IndicatorStatus.Expired ? IndicatorStatus.Enabled : dbIndicator.Status;
                    // Requires either an item score from 1 to 10 or a non-null, non-zero score
                    // argument. An item with score 0 and a null argument returns BadRequest for
                    // the whole batch.
                    if ((indicator.Score <= 0 || indicator.Score > 10) && (score == null || score == 0))
                    {
                        // Entities already added or attached for earlier items in this batch stay
                        // in the tracker after this return; CreateIndicatorsAsync clears them.
                        return new ServiceResponse<(long addedIndicators, long updatedIndicators, long skippedIndicators)>(false, ResponseStatus.BadRequest, $"Indicator: {indicator.Value} does not have a score set, please pass a score value between 1 and 10.");
                    }
                    // A valid item score of 1 to 10 wins even when it is lower than the stored
                    // score. Otherwise the higher of the stored score and the argument is used:
                    // stored 8 with argument 5 keeps 8, stored 3 with argument 5 gives 5, and a
                    // new indicator gets 5. score.Value cannot fail here, because the check above
                    // has already returned whenever the item score is invalid and the argument is
                    // null.
                    var newScore = (indicator.Score > 0 && indicator.Score <= 10) ? indicator.Score : ((dbIndicator != null) && (dbIndicator.Score > score.Value)) ? dbIndicator.Score : score.Value;
                    // Requires either an item ExpiresAt other than DateTime.MinValue or a
                    // non-null, non-zero expireAfter; otherwise the batch returns BadRequest, like
                    // the score check.
                    if (indicator.ExpiresAt == DateTime.MinValue && (expireAfter == null || expireAfter == 0))
                    {
                        return new ServiceResponse<(long addedIndicators, long updatedIndicators, long skippedIndicators)>(false, ResponseStatus.BadRequest, $"Indicator: {indicator.Value} does not have an ExpiresAt set, please pass an ExpiresAt value.");
                    }
                    // Expiry precedence is: the item's ExpiresAt; else now plus expireAfter days
                    // when it is positive, so 7 gives seven days from now; else the provider's
                    // MaxValue when expireAfter is -1; else now plus 30 days. That last branch is
                    // reached only by negative values other than -1, such as -5, because null and
                    // 0 were rejected above.
                    var newExpiresAt = indicator.ExpiresAt != DateTime.MinValue ? indicator.ExpiresAt : expireAfter > 0 ? _dateTimeProvider.UtcNow.AddDays(expireAfter.Value) : expireAfter == -1 ? _dateTimeProvider.MaxValue : _dateTimeProvider.UtcNow.AddDays(30);
                    // Only an item whose Sources list exists but is empty, combined with a blank
                    // sourceName, triggers this. Unlike the score and expiry checks it throws, so
                    // the catch below turns it into BackendError with the generic database message
                    // instead of BadRequest.
                    if (indicator.Sources?.Count == 0 && string.IsNullOrWhiteSpace(sourceName))
                    {
                        throw new InvalidDataException($"Indicator: {indicator.Value} does not have a source set, please pass a source name.");
                    }
                    // The item's own source names replace sourceName entirely when present;
                    // otherwise the batch-wide sourceName becomes the single source.
                    var newSources = indicator.Sources?.Count > 0 ? indicator.Sources.Select(s => s.Name).ToList() : new List<string>() { sourceName };
                    if (dbIndicator == null)
                    {
                        _logger.LogTraceIfDebugBuild("Indicator ({Value}) dose not exist in database", indicator.Value);
                        // Only Value, Score and Type are set first, so the type can be judged
                        // before deciding whether the indicator is kept at all; the remaining
                        // fields are filled only in the keep branch.
                        var newIndicator = new Indicator
                        {
                            Value = indicator.Value,
                            Score = newScore,
                            Type = indicator.Type == IndicatorType.Unknown ? await Utils.GuessIndicatorTypeAsync(indicator.Value) : indicator.Type
                        };
                        // A value whose given or guessed type is NotSupported or Unknown is
                        // counted as skipped and never added, and its attributes are ignored with
                        // it.
                        if (newIndicator.Type == IndicatorType.NotSupported || newIndicator.Type == IndicatorType.Unknown)
                        {
                            _logger.LogDebug("Indicator: ({Value}) type is {Type}, skipping it...", indicator.Value, newIndicator.Type);
                            skippedIndicators++;
                        }
                        else
                        {
                            newIndicator.Status = newStatus;
                            // Each source gets creation and update times from the clock and is
                            // attached to the new indicator object, so the sources are inserted
                            // with it at the final save.
                            newIndicator.Sources = newSources.Select(s => new IndicatorSource { Name = s, CreatedAt = _dateTimeProvider.UtcNow, UpdatedAt = _dateTimeProvider.UtcNow }).ToList();
                            newIndicator.CreatedAt = _dateTimeProvider.UtcNow;
                            newIndicator.UpdatedAt = _dateTimeProvider.UtcNow;
                            newIndicator.LastIngestedAt = _dateTimeProvider.UtcNow;
                            newIndicator.ExpiresAt = newExpiresAt;
                            // AddAsync only starts tracking the new indicator as Added; nothing
                            // reaches the database until SaveChangesAsync at the end of the batch.
                            await _dbcontext.Indicators.AddAsync(newIndicator);
                            _logger.LogTraceIfDebugBuild("added indicator (changes not saved yet) with Value: {Value}", indicator.Value);
                            // Attributes are copied into new entities linked through the Indicator
                            // navigation, so EF Core sets their foreign key once the indicator's
                            // key exists at save time. A null attribute collection is treated as
                            // empty.
                            foreach (var attr in indicatorAttrs ?? Enumerable.Empty<IndicatorAttribute>())
                            {
                                await _dbcontext.IndicatorAttributes.AddAsync(new IndicatorAttribute
                                {
                                    Name = attr.Name,
                                    Value = attr.Value,
                                    Type = attr.Type,
                                    CreatedAt = _dateTimeProvider.UtcNow,
                                    UpdatedAt = _dateTimeProvider.UtcNow,
                                    Indicator = newIndicator
                                });
                                _logger.LogTraceIfDebugBuild($"added attribute with Name: {attr.Name} ,Value: {attr.Value}");
                            }
                            addedIndicators++;
                        }
                    }
                    else
                    {
                        _logger.LogTraceIfDebugBuild($"Indicator ({indicator.Value}) already exist in database");
                        // The stored indicator was loaded untracked, so it is attached, together
                        // with its included attributes, before any property changes. Each change
                        // below then flags its own column with IsModified.
                        _dbcontext.Indicators.Attach(dbIndicator);
                        bool indicatorUpdated = false;
                        // Set only when the status changes; for an indicator that ends up Disabled
                        // or Whitelisted, it turns the outcome from skipped into updated.
                        bool isNegativeCaseScenario = false;
                        // update Score if it has changed
                        if (dbIndicator.Score != newScore)
                        {
                            // Any difference in score is written, including a drop: an item
                            // scoring 2 against a stored 9 lowers the stored score to 2.
                            _logger.LogDebug("Indicator ({Value}) Score is {OldScore}, updating to {NewScore}", indicator.Value, dbIndicator.Score, newScore);
                            dbIndicator.Score = newScore;
                            _dbcontext.Entry(dbIndicator).Property(x => x.Score).IsModified = true;
                            indicatorUpdated = true;
                        }
                        // update Status if it has changed
                        if (dbIndicator.Status != newStatus)
                        {
                            // A status change always counts as an update and marks the negative
                            // case used in the counting below.
                            _logger.LogDebug("Indicator ({Value}) Status is {OldStatus}, updating to {NewStatus}", indicator.Value, GetIndicatorStatusAsString(dbIndicator.Status), GetIndicatorStatusAsString(newStatus));
                            dbIndicator.Status = newStatus;
                            _dbcontext.Entry(dbIndicator).Property(x => x.Status).IsModified = true;
                            // Moving to Expired sets ExpiresAt to now. This happens only when the
                            // item status or the status argument is Expired, since the fallback
                            // resolution never yields Expired.
                            if (newStatus == IndicatorStatus.Expired)
                            {
                                dbIndicator.ExpiresAt = _dateTimeProvider.UtcNow;
                                _dbcontext.Entry(dbIndicator).Property(x => x.ExpiresAt).IsModified = true;
                            }
                            indicatorUpdated = true;
                            isNegativeCaseScenario = true;
                        }
                        // update ExpiresAt if the indicator is Enabled or Review
                        if (dbIndicator.Status == IndicatorStatus.Enabled || dbIndicator.Status == IndicatorStatus.Review)
                        {
                            // Runs after the status update, so it sees the new status. A stored
                            // Expired indicator revived as Enabled gets the new expiry here, while
                            // one that ends up Expired, Disabled or Whitelisted keeps its stored
                            // date or the one set just above.
                            if (dbIndicator.ExpiresAt != newExpiresAt)
                            {
                                _logger.LogDebug("Indicator ({Value}) ExpiresAt is {OldExpiresAt}, updating to {NewExpiresAt}", indicator.Value, dbIndicator.ExpiresAt, newExpiresAt);
                                dbIndicator.ExpiresAt = newExpiresAt;
                                _dbcontext.Entry(dbIndicator).Property(x => x.ExpiresAt).IsModified = true;
                                indicatorUpdated = true;
                            }
                        }
                        // update other properties only if the indicator is Enabled, Expired or Review
                        if (dbIndicator.Status == IndicatorStatus.Enabled || dbIndicator.Status == IndicatorStatus.Expired || dbIndicator.Status == IndicatorStatus.Review)
                        {
                            // For Enabled, Expired and Review indicators, sources and attributes
                            // are merged and the indicator is counted as updated even when nothing
                            // differed. Re-ingesting an unchanged Enabled indicator therefore
                            // still counts as updated and refreshes UpdatedAt and LastIngestedAt.
                            _logger.LogTraceIfDebugBuild($"Indicator ({indicator.Value}) Status is {GetIndicatorStatusAsString(dbIndicator.Status)}, updating various properties and attributes.");
                            // update sources
                            foreach (var newSourceName in newSources)
                            {
                                // Sources are matched by exact name: unseen names are appended,
                                // known ones get a fresh UpdatedAt, and stored sources absent from
                                // the input are kept. With stored [feedA] and input [feedA,
                                // feedB], the result is feedA refreshed plus a new feedB.
                                var source = dbIndicator.Sources.Where(s => s.Name == newSourceName).FirstOrDefault();
                                if (source == null)
                                {
                                    dbIndicator.Sources.Add(new IndicatorSource { Name = newSourceName, CreatedAt = _dateTimeProvider.UtcNow, UpdatedAt = _dateTimeProvider.UtcNow });
                                    // Sources is flagged as one modified property of the indicator
                                    // after either kind of change, so the collection is written
                                    // back as a whole rather than per element.
                                    _dbcontext.Entry(dbIndicator).Property(x => x.Sources).IsModified = true;
                                }
                                else
                                {
                                    source.UpdatedAt = _dateTimeProvider.UtcNow;
                                    _dbcontext.Entry(dbIndicator).Property(x => x.Sources).IsModified = true;
                                }
                            }
                            // update Indicator attributes
                            foreach (var attr in indicatorAttrs ?? Enumerable.Empty<IndicatorAttribute>())
                            {
                                // Attributes are matched by Name alone, regardless of Type.
                                // Missing names are added, differing values are overwritten, and
                                // stored attributes absent from the input are left untouched.
                                // PublicApi_UpdateIndicatorAsync instead matches by Name and Type
                                // and removes unmatched ones.
                                var dbAttr = dbIndicator.IndicatorAttributes.Where(x => x.Name == attr.Name).FirstOrDefault();
                                // create attribute that does not exit in Database
                                if (dbAttr == null)
                                {
                                    _logger.LogTraceIfDebugBuild($"Indicator ({indicator.Value}): adding attribute with Name: {attr.Name}, Value: {attr.Value}");
                                    // The new attribute is linked through the Indicator navigation
                                    // to the attached stored indicator, so it is inserted under
                                    // that indicator's existing key.
                                    await _dbcontext.IndicatorAttributes.AddAsync(new IndicatorAttribute
                                    {
                                        Name = attr.Name,
                                        Value = attr.Value,
                                        Type = attr.Type,
                                        CreatedAt = _dateTimeProvider.UtcNow,
                                        UpdatedAt = _dateTimeProvider.UtcNow,
                                        Indicator = dbIndicator
                                    });
                                }
                                else if (dbAttr.Value != attr.Value)
                                {
                                    _logger.LogTraceIfDebugBuild($"Indicator ({indicator.Value}): Updating attribute with Name: {attr.Name} to Value: {attr.Value}");
                                    // update attribute that already exist
                                    _dbcontext.Attach(dbAttr);
                                    // Only Value and UpdatedAt are flagged, so the attribute's
                                    // Name, Type and CreatedAt stay as stored.
                                    dbAttr.Value = attr.Value; _dbcontext.Entry(dbAttr).Property(x => x.Value).IsModified = true;
                                    dbAttr.UpdatedAt = _dateTimeProvider.UtcNow; _dbcontext.Entry(dbAttr).Property(x => x.UpdatedAt).IsModified = true;
                                }
                            }
                            updatedIndicators++;
                            indicatorUpdated = true;
                        }
                        else if (dbIndicator.Status == IndicatorStatus.Disabled || dbIndicator.Status == IndicatorStatus.Whitelisted)
                        {
                            _logger.LogTraceIfDebugBuild($"Indicator ({indicator.Value}) Status is {GetIndicatorStatusAsString(dbIndicator.Status)}, skipping...");
                            // Disabled and Whitelisted indicators get no source or attribute
                            // changes. One whose status was just changed to Disabled or
                            // Whitelisted counts as updated; one that already had that status
                            // counts as skipped. Ingesting with status Disabled over a stored
                            // Enabled indicator is therefore an update.
                            if (isNegativeCaseScenario)
                                updatedIndicators++;
                            else
                                skippedIndicators++;
                        }
                        // UpdatedAt and LastIngestedAt are refreshed only when something was
                        // written or the merge branch ran, so a Disabled indicator with an
                        // unchanged score and status keeps its old timestamps.
                        if (indicatorUpdated)
                        {
                            dbIndicator.UpdatedAt = _dateTimeProvider.UtcNow; _dbcontext.Entry(dbIndicator).Property(x => x.UpdatedAt).IsModified = true;
                            dbIndicator.LastIngestedAt = _dateTimeProvider.UtcNow; _dbcontext.Entry(dbIndicator).Property(x => x.LastIngestedAt).IsModified = true;
                        }
                    }
                }
                _logger.LogDebug("saving changes to database");
                // This single save writes all of the batch's inserts and column updates together.
                // If it throws, the catch returns BackendError and the pending changes stay
                // tracked until the caller clears the tracker.
                await _dbcontext.SaveChangesAsync();
                _logger.LogTraceIfDebugBuild("Exiting AddOrUpdateIndicatorInDbAsync successfully");
                return new ServiceResponse<(long addedIndicators, long updatedIndicators, long skippedIndicators)>(true, ResponseStatus.Ok, (addedIndicators, updatedIndicators, skippedIndicators));
            }
            catch (Exception exc)
            {
                _logger.LogError(exc, "Error in AddOrUpdateIndicatorInDbAsync: {Msg}", exc.Message);
                _logger.LogDebug(exc.ToString());
                return new ServiceResponse<(long addedIndicators, long updatedIndicators, long skippedIndicators)>(false, ResponseStatus.BackendError, "Unexpected error encountered while adding indicator to Database.");
            }
        }

        /// <summary>
        /// Maps the five named statuses to text for log messages; any other value, Unknown
        /// included, yields "Unknown".
        /// </summary>
        private static string GetIndicatorStatusAsString(IndicatorStatus status)
        {
            if (status == IndicatorStatus.Enabled)
            {
                return "Enabled";
            }
            else if (status == IndicatorStatus.Disabled)
            {
                return "Disabled";
            }
            else if (status == IndicatorStatus.Expired)
            {
                return "Expired";
            }
            else if (status == IndicatorStatus.Review)
            {
                return "Review";
            }
            else if (status == IndicatorStatus.Whitelisted)
            {
                return "Whitelisted";
            }
            else
            {
                return "Unknown";
            }
        }

        /// <summary>
        /// Composes a no-tracking query over indicators from the input's type, status and search
        /// filters plus ordering, without running it. Callers count, page, project, update or
        /// delete from the result. TypeFilter, StatusFilter and Search must be non-null because
        /// their Count is read directly, and an empty list means no filter on that field.
        /// </summary>
        public IQueryable<Indicator> BuildInidcatorsSearchQuery(GetIndicatorsInputDto input, bool includeIndicatorAttributes = true)
        {
            var query = _dbcontext.Indicators.AsNoTracking();
            if (includeIndicatorAttributes)
            {
                query = query.Include(i => i.IndicatorAttributes);
            }
            if (input.TypeFilter.Count > 0)
            {
                _logger.LogDebug("setting TypeFilter to Type with Id: {Ids}", string.Join(", ", input.TypeFilter.Select(x => x.ToString())));
                // An indicator passes when its type is any of the listed ones; statuses below are
                // filtered the same way.
                query = query.Where(r => input.TypeFilter.Contains(r.Type));
            }
            if (input.StatusFilter.Count > 0)
            {
                _logger.LogDebug("setting StatusFilter to Status with Id: {Ids}", string.Join(", ", input.StatusFilter.Select(x => x.ToString())));
                query = query.Where(r => input.StatusFilter.Contains(r.Status));
            }
            if (input.Search.Count > 0)
            {
                _logger.LogDebug("setting Search Query to : {Query}", string.Join(", ", input.Search));
                // Each term is trimmed and lower-cased, and the stored value is lower-cased in the
                // predicate too, so matching ignores case on both sides.
                var querySearchTerms = input.Search.Select(q => q.Trim().ToLower()).ToList();
                // Each term adds its own Where, so terms combine with AND: Search ["Shop", " com"]
                // keeps only values containing both "shop" and "com". Starting from
                // PredicateBuilder.False and OR-ing one condition leaves just that condition.
                foreach (var queryTerm in querySearchTerms)
                {
                    var queryPredicate = PredicateBuilder.False<Indicator>();
                    queryPredicate = queryPredicate.Or(indicator => indicator.Value.ToLower().Contains(queryTerm));
                    query = query.Where(queryPredicate);
                }
            }
            _logger.LogDebug("setting OrderBy to : {OrderBy}", input.OrderBy);
            // Ordering comes after all filters, and ApplyOrderByToIndicatorQuery always ends with
            // Id as the last key.
            query = ApplyOrderByToIndicatorQuery(query, input.OrderBy);
            if (input.DescendingOrder)
            {
                _logger.LogDebug("setting DescendingOrder");
                // Descending order is produced by reversing the already ordered query, Id
                // tie-break included, rather than by OrderByDescending.
                query = query.Reverse();
            }
            return query;
        }

        /// <summary>
        /// Maps a sort key, compared case-insensitively, to an OrderBy on the matching column
        /// followed by Id, so rows with equal values keep a fixed order across pages. "CreatedAt"
        /// becomes "createdat" and sorts by CreatedAt then Id; a null or unrecognised key sorts by
        /// Id alone.
        /// </summary>
        private IQueryable<Indicator> ApplyOrderByToIndicatorQuery(IQueryable<Indicator> query, string orderBy)
        {
            switch (orderBy?.ToLower())
            {
                case "id":
                    query = query.OrderBy(i => i.Id);
                    break;
                case "value":
                    query = query.OrderBy(i => i.Value).ThenBy(i => i.Id);
                    break;
                case "score":
                    query = query.OrderBy(i => i.Score).ThenBy(i => i.Id);
                    break;
                case "type":
                    query = query.OrderBy(i => i.Type).ThenBy(i => i.Id);
                    break;
                case "status":
                    query = query.OrderBy(i => i.Status).ThenBy(i => i.Id);
                    break;
                case "createdat":
                    query = query.OrderBy(i => i.CreatedAt).ThenBy(i => i.Id);
                    break;
                case "updatedat":
                    query = query.OrderBy(i => i.UpdatedAt).ThenBy(i => i.Id);
                    break;
                case "lastingestedat":
                    query = query.OrderBy(i => i.LastIngestedAt).ThenBy(i => i.Id);
                    break;
                case "expiresat":
                    query = query.OrderBy(i => i.ExpiresAt).ThenBy(i => i.Id);
                    break;
                default:
                    query = query.OrderBy(i => i.Id);
                    break;
            };
            return query;
        }

        /// <summary>
        /// Get indicators matching the search parameters and return ServiceResponse
        /// </summary>
        /// <param name="input"></param>
        /// <returns>ServiceResponse & Paginated Indicators (PageSize, PageNumber, TotalCount, TotalPages)</returns>
        public async Task<ServiceResponse<GetIndicatorsOutputDto>> GetIndicatorsAsync(GetIndicatorsInputDto input)
        {
            // Runs the shared search query twice, once for the filtered count and once for one
            // projected page. It also counts every indicator regardless of filters, and returns
            // all three with the paging inputs echoed back.
            try
            {
                _logger.LogDebug("Running GetIndicatorsAsync with Search: {SearchQuery}, TypeFilter: {TypeFilters} , StatusFilter: {StatusFilter} ,PageSize: {PageSize} ,PageNumber: {PageNumber} ,OrderBy: {OrderBy} ,DescendingOrder: {DescendingOrder}",
              string.Join(",", input.Search), string.Join(", ", input.TypeFilter.Select(s => s.ToString())), string.Join(", ", input.StatusFilter.Select(s => s.ToString())), input.PageSize, input.PageNumber, input.OrderBy, input.DescendingOrder);

                var indicatorsSearchQuery = BuildInidcatorsSearchQuery(input);

                // get count of all indicators
                var searchResultIndicatorsCount = await indicatorsSearchQuery.CountAsync();
                _logger.LogDebug("Got {Count} Indicators", searchResultIndicatorsCount);

                // This second count ignores every filter, giving the size of the whole indicator
                // table next to the filtered count.
                var allIndicatorsCount = await _dbcontext.Indicators.AsNoTracking().CountAsync();
                _logger.LogDebug("BrameRix has a total of {Count} Indicators.", allIndicatorsCount);

                // Paging is one-based and follows the ordering: PageNumber 3 with PageSize 50
                // skips 100 rows and takes the next 50.
                indicatorsSearchQuery = indicatorsSearchQuery
                    .Skip((input.PageNumber - 1) * input.PageSize)
                    .Take(input.PageSize);

                // The projection builds the DTOs, attributes included, inside the query, so only
                // one page of indicators and the selected columns are read.
                var indicators = await indicatorsSearchQuery.Select(r => new IndicatorOutputDto
                {
                    Id = r.Id,
                    Value = r.Value,
                    Score = r.Score,
                    Type = r.Type,
                    Status = r.Status,
                    Sources = r.Sources,
                    IndicatorAttributes = r.IndicatorAttributes.Select(a => new IndicatorAttributeOutputDto
                    {
                        Id = a.Id,
                        Type = a.Type,
                        Name = a.Name,
                        Value = a.Value,
                        CreatedAt = a.CreatedAt,
                        UpdatedAt = a.UpdatedAt
                    }).ToList(),
                    CreatedAt = r.CreatedAt,
                    UpdatedAt = r.UpdatedAt,
                    LastIngestedAt = r.LastIngestedAt,
                    ExpiresAt = r.ExpiresAt
                }).ToListAsync();
                _logger.LogDebug("Exiting GetIndicatorsAsync successfully");
                return new ServiceResponse<GetIndicatorsOutputDto>(true, ResponseStatus.Ok,
                    new GetIndicatorsOutputDto
                    {
                        Indicators = indicators,
                        PageNumber = input.PageNumber,
                        PageSize = input.PageSize,
                        Search = input.Search,
                        OrderBy = input.OrderBy,
                        DescendingOrder = input.DescendingOrder,
                        SearchResultIndicatorsCount = searchResultIndicatorsCount,
                        TotalIndicatorsCount = allIndicatorsCount
                    });
            }
            catch (Exception exc)
            {
                _logger.LogError("Error in GetIDSRulesAsync: {Msg}", exc.Message);
                _logger.LogDebug(exc.ToString());
                return new ServiceResponse<GetIndicatorsOutputDto>(false, ResponseStatus.BackendError, "Unexpected error encountered while retrieving Indicators.");
            }
        }

        /// <summary>
        /// Selects indicators for export, ordered by type, then score, then Id, and loaded
        /// untracked with their attributes. Without custom settings only Enabled indicators are
        /// taken. With them, QueryBuilderRulesEvaluator turns the rules group into a filter, using
        /// a parameter named after Indicator.
        /// </summary>
        public async Task<ServiceResponse<ICollection<Indicator>>> GetIndicatorsForExportsAsync(bool useCustomFiltrationSettings, QueryBuilderRulesGroup CustomFiltrationSettings, bool limitRulesCount)
        {
            try
            {
                _logger.LogDebug("Running GetIndicatorsForExportsAsync with useCustomFiltrationSettings: {UseCustomFiltrationSettings} , limitRulesCount: {Count}",
                    useCustomFiltrationSettings, limitRulesCount);
                IQueryable<Indicator> query = _dbcontext.Indicators.AsNoTracking()
                            .Include(i => i.IndicatorAttributes)
                            .OrderBy(i => i.Type).ThenBy(i => i.Score).ThenBy(i => i.Id);
                if (!useCustomFiltrationSettings)
                {
                    _logger.LogDebug("Using default filtration settings");
                    query = query.Where(i => i.Status == IndicatorStatus.Enabled);
                }
                else
                {
                    IQueryable<Indicator> filteredQuery = await QueryBuilderRulesEvaluator.ApplyCustomFiltrationSettingsAsync(query, CustomFiltrationSettings, Expression.Parameter(typeof(Indicator), nameof(Indicator)));
                    query = filteredQuery;
                }

                if (limitRulesCount)
                {
                    // Take runs after filtering and ordering, so the 10 returned are the first
                    // matches by type, score and Id.
                    query = query.Take(10);
                }
                List<Indicator> indicators = await query.ToListAsync();
                _logger.LogDebug($"Exiting {nameof(GetIndicatorsForExportsAsync)} successfully");
                return new ServiceResponse<ICollection<Indicator>>(true, ResponseStatus.Ok, indicators);
            }
            catch (Exception exc)
            {
                _logger.LogError($"Error in {nameof(GetIndicatorsForExportsAsync)}: " + exc.Message);
                _logger.LogDebug(exc.ToString());
                // Unlike most methods here, this failure description includes the exception
                // message.
                return new ServiceResponse<ICollection<Indicator>>(false, ResponseStatus.BackendError, "Unexpected error encountered while retrieving Indicators, message: " + exc.Message + ".");
            }
        }

        /// <summary>
        /// Get a specific indicator
        /// </summary>
        /// <param name="id"></param>
        /// <returns>ServiceResponse & Indicator</returns>
        public async Task<ServiceResponse<IndicatorOutputDto>> GetIndicatorAsync(long id)
        {
            // Loads one indicator by Id without tracking, with its attributes, and copies it into
            // an output DTO; a missing Id returns NotFound rather than an error.
            try
            {
                _logger.LogDebug("Running GetIndicatorAsync with id: {Id}.", id);
                var indicator = await _dbcontext.Indicators.AsNoTracking().Where(i => i.Id == id).Include(i => i.IndicatorAttributes).FirstOrDefaultAsync();
                if (indicator == null)
                {
                    _logger.LogWarning("Indicator with Id: {Id} not found", id);
                    return new ServiceResponse<IndicatorOutputDto>(false, ResponseStatus.NotFound, $"Indicator with Id: {id} not found");
                }

                _logger.LogDebug("Indicator found with Value: {Value}", indicator.Value);

                _logger.LogDebug("Exiting GetIndicatorAsync successfully");
                return new ServiceResponse<IndicatorOutputDto>(true, ResponseStatus.Ok, new IndicatorOutputDto
                {
                    Id = indicator.Id,
                    Value = indicator.Value,
                    Score = indicator.Score,
                    Type = indicator.Type,
                    Status = indicator.Status,
                    Sources = indicator.Sources,
                    IndicatorAttributes = indicator.IndicatorAttributes.Select(a => new IndicatorAttributeOutputDto
                    {
                        Id = a.Id,
                        Type = a.Type,
                        Name = a.Name,
                        Value = a.Value,
                        CreatedAt = a.CreatedAt,
                        UpdatedAt = a.UpdatedAt
                    }).ToList(),
                    CreatedAt = indicator.CreatedAt,
                    UpdatedAt = indicator.UpdatedAt,
                    LastIngestedAt = indicator.LastIngestedAt,
                    ExpiresAt = indicator.ExpiresAt
                });
            }
            catch (Exception exc)
            {
                _logger.LogError("Error in GetIndicatorAsync: {Message}", exc.Message);
                _logger.LogDebug(exc.ToString());
                return new ServiceResponse<IndicatorOutputDto>(false, ResponseStatus.BackendError, $"Unexpected error encountered while retrieving indicator with id: {id}.");
            }
        }


        public async Task<ServiceResponse<IndicatorOutputDto>> GetIndicatorByValueAsync(string value)
        {
            try
            {
                _logger.LogDebug("Running GetIndicatorByValueAsync with value: {Value}.", value);
                // Matches Value exactly, with no trimming or lower-casing of the argument. Ingest
                // stores values trimmed and lower-cased, so "Example.com" finds "example.com" only
                // if the database comparison ignores case.
                var indicator = await _dbcontext.Indicators.AsNoTracking().Where(i => i.Value == value).Include(i => i.IndicatorAttributes).FirstOrDefaultAsync();
                if (indicator == null)
                {
                    _logger.LogWarning("Indicator with value: {Value} not found", value);
                    return new ServiceResponse<IndicatorOutputDto>(false, ResponseStatus.NotFound, $"Indicator with value: {value} not found");
                }
                _logger.LogDebug("Exiting GetIndicatorByValueAsync successfully");
                return new ServiceResponse<IndicatorOutputDto>(true, ResponseStatus.Ok, new IndicatorOutputDto
                {
                    Id = indicator.Id,
                    Value = indicator.Value,
                    Score = indicator.Score,
                    Type = indicator.Type,
                    Status = indicator.Status,
                    Sources = indicator.Sources,
                    IndicatorAttributes = indicator.IndicatorAttributes.Select(a => new IndicatorAttributeOutputDto
                    {
                        Id = a.Id,
                        Type = a.Type,
                        Name = a.Name,
                        Value = a.Value,
                        CreatedAt = a.CreatedAt,
                        UpdatedAt = a.UpdatedAt
                    }).ToList(),
                    CreatedAt = indicator.CreatedAt,
                    UpdatedAt = indicator.UpdatedAt,
                    LastIngestedAt = indicator.LastIngestedAt,
                    ExpiresAt = indicator.ExpiresAt

                });
            }
            catch (Exception exc)
            {
                _logger.LogError("Error in GetIndicatorByValueAsync: {Message}", exc.Message);
                _logger.LogDebug(exc.ToString());
                return new ServiceResponse<IndicatorOutputDto>(false, ResponseStatus.BackendError, $"Unexpected error encountered while retrieving indicator with value: {value}.");
            }
        }

        public async Task<ServiceResponse<GetIndicatorsStatsOutputDto>> GetIndicatorsStatsAsync()
        {
            try
            {
                _logger.LogDebug("Running GetIndicatorsStatsAsync.");

                // Distinct runs on whole Sources collections in the query, then names are
                // flattened and de-duplicated in memory: stored collections [a, b] and [b] give
                // the list a, b.
                var sources = await _dbcontext.Indicators.AsNoTracking().Select(i => i.Sources).Distinct().ToListAsync();
                var sourcesNames = sources.SelectMany(s => s).Select(s => s.Name).Distinct().ToList();

                _logger.LogDebug("Exiting GetIndicatorsStatsAsync successfully");
                return new ServiceResponse<GetIndicatorsStatsOutputDto>(true, ResponseStatus.Ok,
                    new GetIndicatorsStatsOutputDto
                    {
                        Sources = sourcesNames,
                    });
            }
            catch (Exception exc)
            {
                _logger.LogError("Error in GetIndicatorsStatsAsync: " + exc.Message);
                _logger.LogDebug(exc.ToString());
                return new ServiceResponse<GetIndicatorsStatsOutputDto>(false, ResponseStatus.BackendError, "Unexpected error encountered while retrieving Indicators Stats.");
            }
        }

        /// <summary>
        /// Set Status for an indicator
        /// </summary>
        /// <param name="input"></param>
        /// <param name="newStatus"></param>
        /// <returns>ServiceResponse</returns>

        public async Task<ServiceResponse<bool>> SetIndicatorStatusAsync(IndicatorsActionInputDto input, IndicatorStatus newStatus)
        {
            // Resolves the target set through GetIndicatorsSearchQueryAsync, either all results of
            // a search or a list of ids, and sets their status in one database update. A missing
            // search or an empty id list returns BadRequest with the resolver's message.
            try
            {
                _logger.LogDebug("Running {Method} with ApplyActionOnAllSearchResults: {ApplyActionOnAllSearchResults} and newStatus: {Status}", "SetIndicatorStatusAsync", input.ApplyActionOnAllSearchResults, GetIndicatorStatusAsString(newStatus));
                var indicatorsSetStatusQueryResult = await GetIndicatorsSearchQueryAsync(input.ApplyActionOnAllSearchResults, input.SearchParameters, input.Indicators);
                if (!indicatorsSetStatusQueryResult.Success)
                {
                    return new ServiceResponse<bool>(false, ResponseStatus.BadRequest, indicatorsSetStatusQueryResult.Description);
                }
                _logger.LogDebug("Updating indicators status ...");
                // ExecuteUpdateAsync sends a single UPDATE without loading or tracking entities,
                // so only Status changes; UpdatedAt and ExpiresAt keep their values.
                await indicatorsSetStatusQueryResult.Data.ExecuteUpdateAsync(s => s.SetProperty(i => i.Status, newStatus));
                _logger.LogDebug("Exiting {Method} successfully ", "SetIndicatorStatusAsync");
                return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
            }
            catch (Exception exc)
            {
                _logger.LogError("Error in {Method}: " + exc.Message, "SetIndicatorStatusAsync");
                _logger.LogDebug(exc.ToString());
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "Unexpected error encountered while setting Indicators status.");
            }
        }

        /// <summary>
        /// Delete Indicators matching passed Ids or search parameters.
        /// </summary>
        /// <param name="input"></param>
        /// <returns>ServiceResponse</returns>
        public async Task<ServiceResponse<bool>> DeleteIndicatorAsync(IndicatorsActionInputDto input)
        {
            // Deletes every indicator chosen by search parameters or ids with one set-based
            // delete. Attributes are left out of the query, since ExecuteDeleteAsync removes rows
            // directly and loads nothing.
            try
            {
                _logger.LogDebug("Running DeleteIndicatorAsync with ApplyActionOnAllSearchResults: {ApplyActionOnAllSearchResults}", input.ApplyActionOnAllSearchResults);
                var indicatorsSetStatusQueryResult = await GetIndicatorsSearchQueryAsync(input.ApplyActionOnAllSearchResults, input.SearchParameters, input.Indicators, false);
                _logger.LogDebug("Deleting Indicators and their attributes...");
                await indicatorsSetStatusQueryResult.Data.ExecuteDeleteAsync();
                _logger.LogDebug("Exiting DeleteIndicatorAsync successfully");
                return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
            }
            catch (Exception exc)
            {
                _logger.LogError("Error in DeleteIndicatorAsync: {Msg}", exc.Message);
                _logger.LogDebug(exc.ToString());
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "Unexpected error encountered while deleting Indicators.");
            }
        }

        public async Task<ServiceResponse<object>> DeleteIndicatorAsync(long id)
        {
            try
            {
                _logger.LogDebug("Running DeleteIndicatorAsync with id: {Id}", id);
                // Loaded with tracking and with its attributes, so the indicator and each
                // attribute are marked for deletion and removed in one SaveChangesAsync.
                var indicator = await _dbcontext.Indicators.Where(i => i.Id == id).Include(i => i.IndicatorAttributes).FirstOrDefaultAsync();
                if (indicator == null)
                {
                    return new ServiceResponse<object>(false, ResponseStatus.NotFound, $"Indicator with Id: {id} not found.");
                }
                _logger.LogDebug("Deleting Indicator with id: {Id}", id);
                _dbcontext.Indicators.Remove(indicator);
                _dbcontext.IndicatorAttributes.RemoveRange(indicator.IndicatorAttributes);
                await _dbcontext.SaveChangesAsync();
                _logger.LogDebug("Exiting DeleteIndicatorAsync successfully");
                return new ServiceResponse<object>(true, ResponseStatus.Ok);
            }
            catch (Exception exc)
            {
                _logger.LogError("Error in DeleteIndicatorAsync with id: {Id}, error: {Msg}", id, exc.Message);
                _logger.LogDebug(exc.ToString());
                return new ServiceResponse<object>(false, ResponseStatus.BackendError, $"Unexpected error encountered while deleting Indicator with id: {id}.");
            }
        }

        public async Task<ServiceResponse<object>> DeleteIndicatorAsync(string value)
        {
            try
            {
                _logger.LogDebug("Running DeleteIndicatorAsync with value: {Value}", value);
                // Same as the Id overload but matched by exact Value, with no normalisation of the
                // argument.
                var indicator = await _dbcontext.Indicators.Where(i => i.Value == value).Include(i => i.IndicatorAttributes).FirstOrDefaultAsync();
                if (indicator == null)
                {
                    return new ServiceResponse<object>(false, ResponseStatus.NotFound, $"Indicator with value: {value} not found.");
                }
                _logger.LogDebug("Deleting Indicator with value: {Value}", value);
                _dbcontext.Indicators.Remove(indicator);
                _dbcontext.IndicatorAttributes.RemoveRange(indicator.IndicatorAttributes);
                await _dbcontext.SaveChangesAsync();
                _logger.LogDebug("Exiting DeleteIndicatorAsync successfully");
                return new ServiceResponse<object>(true, ResponseStatus.Ok);
            }
            catch (Exception exc)
            {
                _logger.LogError("Error in DeleteIndicatorAsync with value: {Value}, error: {Msg}", value, exc.Message);
                _logger.LogDebug(exc.ToString());
                return new ServiceResponse<object>(false, ResponseStatus.BackendError, $"Unexpected error encountered while deleting Indicator with value: {value}.");
            }
        }

        /// <summary>
        /// Delete indicators by Id in bulk
        /// </summary>
        /// <param name="ids"></param>
        /// <returns>ServiceResponse</returns>
        public async Task<ServiceResponse<object>> DeleteIndicatorsAsync(ICollection<long> ids)
        {
            // Loads the matching indicators only to tell whether any exist, then deletes them with
            // a set-based delete on the same query. NotFound is returned only when none of the ids
            // exist; when some do, those are deleted and the rest are ignored.
            try
            {
                _logger.LogDebug("Running DeleteIndicatorsAsync with {Count} Ids.", ids.Count);
                var indicatorsQuery = _dbcontext.Indicators.Where(i => ids.Contains(i.Id)).Include(i => i.IndicatorAttributes);
                var indicators = await indicatorsQuery.ToListAsync();
                if (indicators.Count == 0)
                {
                    return new ServiceResponse<object>(false, ResponseStatus.NotFound, "Indicators with supplied Ids were not found.");
                }
                _logger.LogDebug("Deleting Indicators with ids: {Ids}", string.Join(",", ids));
                await indicatorsQuery.ExecuteDeleteAsync();
                _logger.LogDebug("Exiting DeleteIndicatorsAsync successfully");
                return new ServiceResponse<object>(true, ResponseStatus.Ok);
            }
            catch (Exception exc)
            {
                _logger.LogError("Error in DeleteIndicatorsAsync with {Count} ids, error: {Msg}", ids.Count, exc.Message);
                _logger.LogDebug(exc.ToString());
                return new ServiceResponse<object>(false, ResponseStatus.BackendError, $"Unexpected error encountered while bulk deleting {ids.Count} Indicators.");
            }
        }

        /// <summary>
        /// Delete indicators by value in bulk
        /// </summary>
        /// <param name="values"></param>
        /// <returns>ServiceResponse</returns>
        public async Task<ServiceResponse<object>> DeleteIndicatorsAsync(ICollection<string> values)
        {
            // Same as the Id version but matched by exact Value, so values must be passed in their
            // stored form.
            try
            {
                _logger.LogDebug("Running DeleteIndicatorsAsync with {Count} Values.", values.Count);
                var indicatorsQuery = _dbcontext.Indicators.Where(i => values.Contains(i.Value)).Include(i => i.IndicatorAttributes);
                var indicators = await indicatorsQuery.ToListAsync();
                if (indicators.Count == 0)
                {
                    return new ServiceResponse<object>(false, ResponseStatus.NotFound, "Indicators with supplied Values were not found.");
                }
                _logger.LogDebug("Deleting Indicators with values: {Values}", string.Join(",", values));
                await indicatorsQuery.ExecuteDeleteAsync();
                _logger.LogDebug("Exiting DeleteIndicatorsAsync successfully");
                return new ServiceResponse<object>(true, ResponseStatus.Ok);
            }
            catch (Exception exc)
            {
                _logger.LogError("Error in DeleteIndicatorsAsync with {Count} values, error: {Msg}", values.Count, exc.Message);
                _logger.LogDebug(exc.ToString());
                return new ServiceResponse<object>(false, ResponseStatus.BackendError, $"Unexpected error encountered while bulk deleting {values.Count} Indicators.");
            }
        }

        /// <summary>
        /// Update Indicator score
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>

        public async Task<ServiceResponse<bool>> UpdateIndicatorScoreAsync(UpdateIndicatorsScoreInputDto input)
        {
            // Sets one score on every indicator whose Id appears in the input and stamps
            // UpdatedAt. Ids with no stored row are ignored, and NotFound is returned only when
            // none match.
            try
            {
                _logger.LogDebug($"Running UpdateIndicatorScoreAsync with {input.Indicators.Count} Indicators and Score: {input.Score}");
                var inputIndicatorsIds = input.Indicators.Select(i => i.Id).ToList();
                // Loaded with tracking, so the score and UpdatedAt edits below are saved by the
                // one SaveChangesAsync.
                var dbIndicators = await _dbcontext.Indicators.Where(i => inputIndicatorsIds.Contains(i.Id)).ToListAsync();
                if (dbIndicators == null || dbIndicators.Count == 0)
                {
                    _logger.LogWarning("Indicators with Ids: {Ids} were not found.", string.Join(", ", input.Indicators.Select(x => x.Id.ToString())));
                    return new ServiceResponse<bool>(false, ResponseStatus.NotFound,
                        "Indicators with Ids: " + string.Join(",", input.Indicators.Select(x => x.Id.ToString())) + " were not found.");
                }
                foreach (var indicator in dbIndicators)
                {
                    _dbcontext.Attach(indicator);
                    indicator.Score = input.Score;
                    indicator.UpdatedAt = _dateTimeProvider.UtcNow;
                    _dbcontext.Entry(indicator).Property(x => x.Score).IsModified = true;
                    _dbcontext.Entry(indicator).Property(x => x.UpdatedAt).IsModified = true;
                }
                _logger.LogDebug("saving changes to database");
                await _dbcontext.SaveChangesAsync();
                _logger.LogDebug("Exiting UpdateIndicatorScoreAsync successfully");
                return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
            }
            catch (Exception exc)
            {
                _logger.LogError(exc, "Error in UpdateIndicatorScoreAsync: " + exc.Message);
                _logger.LogDebug(exc.ToString());
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "Unexpected error encountered while setting Indicators status.");
            }
        }

        /// <summary>
        /// Expire expired Indicator
        /// </summary>
        /// <returns></returns>

        public async Task<ServiceResponse<bool>> ExpireExpiredIndicatorAsync()
        {
            // Finds indicators whose ExpiresAt has passed and whose status is not already Expired,
            // Disabled or Whitelisted, sets them to Expired with a fresh UpdatedAt, and saves them
            // together. An empty result returns success with a message rather than an error.
            try
            {
                _logger.LogDebug("Running ExpireExpiredIndicatorAsync");
                // Compared against DateTime.UtcNow rather than the injected clock, so stored
                // ExpiresAt values are read as UTC.
                var dbIndicators = await _dbcontext.Indicators.Where(i => i.ExpiresAt <= DateTime.UtcNow && i.Status != IndicatorStatus.Expired && i.Status != IndicatorStatus.Disabled && i.Status != IndicatorStatus.Whitelisted).ToListAsync();
                if (dbIndicators == null)
                {
                    _logger.LogWarning("Could not retrieve expired Indicators from Database.");
                    return new ServiceResponse<bool>(false, ResponseStatus.NotFound, "Could not retrieve expired Indicators from Database.");
                }
                if (dbIndicators.Count == 0)
                {
                    _logger.LogDebug("No Expired Indicators found.");
                    return new ServiceResponse<bool>(true, ResponseStatus.Ok, "No Expired Indicators found.", true);
                }
                _logger.LogDebug($"Found {dbIndicators.Count} Expired Indicators.");
                foreach (var indicator in dbIndicators)
                {
                    _dbcontext.Attach(indicator);
                    indicator.Status = IndicatorStatus.Expired;
                    indicator.UpdatedAt = DateTime.UtcNow;
                    _dbcontext.Entry(indicator).Property(x => x.Score).IsModified = true;
                    _dbcontext.Entry(indicator).Property(x => x.UpdatedAt).IsModified = true;
                }
                _logger.LogDebug("saving changes to database");
                await _dbcontext.SaveChangesAsync();
                _logger.LogDebug("Exiting ExpireExpiredIndicatorAsync successfully");
                return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
            }
            catch (Exception exc)
            {
                _logger.LogError("Error in ExpireExpiredIndicatorAsync: " + exc.Message);
                _logger.LogDebug(exc.ToString());
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, "Unexpected error encountered while expiring expired indicators.");
            }
        }

        /// <summary>
        /// Delete expired Indicator
        /// </summary>
        /// <param name="expiredSinceDays"></param>
        /// <returns></returns>
        public async Task<ServiceResponse<bool>> DeleteExpiredIndicatorAsync(int expiredSinceDays)
        {
            // Deletes indicators that are Expired and whose ExpiresAt lies at least
            // expiredSinceDays in the past: with 30, an indicator expired at time T goes once the
            // current time reaches T plus 30 days. Matching indicators and their attributes are
            // loaded with tracking and removed in batches, each saved on its own.
            try
            {
                _logger.LogDebug("Running DeleteExpiredIndicatorAsync");
                var dbIndicators = await _dbcontext.Indicators.Where(i => i.Status == IndicatorStatus.Expired).Where(i => i.ExpiresAt.AddDays(expiredSinceDays) <= DateTime.UtcNow).Include(i => i.IndicatorAttributes).ToListAsync();
                if (dbIndicators == null)
                {
                    _logger.LogWarning("Could not retrieve expired Indicators from Database.");
                    return new ServiceResponse<bool>(false, ResponseStatus.NotFound, "Could not retrieve expired Indicators from Database.");
                }
                if (dbIndicators.Count == 0)
                {
                    _logger.LogDebug("No Expired Indicators found.");
                    return new ServiceResponse<bool>(true, ResponseStatus.Ok, "No Expired Indicators found.", true);
                }
                _logger.LogInformation("Deleting {Count} Expired Indicators that has expired since {days} days...", dbIndicators.Count, expiredSinceDays);
                // divide data into batches with maximum of 1000 indicators before deleting them from database
                var batches = dbIndicators.Chunk(1000);
                // Chunk(1000) splits the loaded list, so 2,500 expired indicators are deleted in
                // three saves of 1,000, 1,000 and 500; a failure in the third leaves the first
                // 2,000 deleted.
                int currentBatchNumber = 1;
                foreach (var batch in batches)
                {
                    _logger.LogDebug("deleting {Count} indicators from batch {currentBatchNumber}/{totalNumberOfBatches}", batch.Length, currentBatchNumber, batches.Count());
                    foreach (var indicator in batch)
                    {
                        _dbcontext.Remove(indicator);
                        // Each attribute is marked for deletion alongside its indicator, so both
                        // go out in the same batch save.
                        indicator.IndicatorAttributes.ToList().ForEach(ia => _dbcontext.Remove(ia));
                    }
                    _logger.LogDebug("saving changes to database");
                    await _dbcontext.SaveChangesAsync();
                    currentBatchNumber++;
                }
                _logger.LogDebug("Exiting DeleteExpiredIndicatorAsync successfully");
                return new ServiceResponse<bool>(true, ResponseStatus.Ok, true);
            }
            catch (Exception exc)
            {
                _logger.LogError("Error in DeleteExpiredIndicatorAsync: {message}", exc.Message);
                _logger.LogDebug(exc.ToString());
                return new ServiceResponse<bool>(false, ResponseStatus.BackendError, $"Unexpected error encountered while deleting expired indicators.");
            }
        }

        /// <summary>
        /// Chooses the set of indicators a bulk action applies to. When
        /// applyActionOnAllSearchResults is set, the set is every result of searchParameters, built
        /// untracked and ordered by BuildInidcatorsSearchQuery; otherwise it is the ids taken from
        /// indicators, with tracking. Missing search parameters in the first mode, or a null or
        /// empty list in the second, return BadRequest. Only a query is returned, and nothing runs
        /// until the caller executes it.
        /// </summary>
        internal async Task<ServiceResponse<IQueryable<Indicator>>> GetIndicatorsSearchQueryAsync(bool applyActionOnAllSearchResults, GetIndicatorsInputDto searchParameters, ICollection<IndicatorInputDto> indicators, bool includeIndicatorAttributes = true)
        {
            IQueryable<Indicator> indicatorsQuery;
            // searchParameters
            if (applyActionOnAllSearchResults)
            {
                if (searchParameters == null)
                {
                    _logger.LogDebug("No search parameters were provided.");
                    return new ServiceResponse<IQueryable<Indicator>>(false, ResponseStatus.BadRequest, "No search parameters were provided.");
                }
                indicatorsQuery = BuildInidcatorsSearchQuery(searchParameters, includeIndicatorAttributes);
            }
            // Indicators by ids
            else
            {
                if (indicators == null || indicators.Count == 0)
                {
                    _logger.LogDebug("No Indicators were provided.");
                    return new ServiceResponse<IQueryable<Indicator>>(false, ResponseStatus.BadRequest, "No Indicators were provided.");
                }
                // Only Id is read from each IndicatorInputDto; ids with no stored row match
                // nothing.
                var idsOfIndicatorsToApplyActionOn = indicators.Select(r => r.Id).ToList();
                indicatorsQuery = _dbcontext.Indicators.Where(i => idsOfIndicatorsToApplyActionOn.Contains(i.Id));
                if (includeIndicatorAttributes)
                {
                    indicatorsQuery = indicatorsQuery.Include(i => i.IndicatorAttributes);
                }
            }
            return new ServiceResponse<IQueryable<Indicator>>(true, ResponseStatus.Ok, indicatorsQuery);
        }

        /*
         *  Public API V1 Methods
         */

        /// <summary>
        /// Get indicators matching the search parameters and return ServiceResponse
        /// </summary>
        /// <returns>ServiceResponse & Paginated Indicators (<seealso cref="PublicApiV1GetIndicatorsOutputDto"/>)</returns>
        public async Task<ServiceResponse<PublicApiV1GetIndicatorsOutputDto>> PublicApi_GetIndicatorsAsync(string valueFilter, string[] types, string[] statuses, string attributeName, string attributeValue, string orderBy, string orderDirection, int pageNumber, int pageSize)
        {
            // Filters by value substring, type names, status names and attribute name or value,
            // then sorts and counts, and returns one page with paging totals and the request
            // echoed back. Unlike the internal search, the value filter is not lower-cased, so its
            // case sensitivity follows the database comparison.
            try
            {
                _logger.LogDebug("Running PublicApi_GetIndicatorsAsync with valueFilter: {ValueFilter}, types: {Types}, statuses: {Statuses}, attributeName: {AttributeName}, attributeValue: {AttributeValue}, orderBy: {OrderBy}, orderDirection: {OrderDirection}, pageNumber: {PageNumber}, pageSize: {PageSize}",
              valueFilter, string.Join(", ", types ?? Array.Empty<string>()), string.Join(", ", statuses ?? Array.Empty<string>()), attributeName, attributeValue, orderBy, orderDirection, pageNumber, pageSize);

                // Base query
                var indicatorsQuery = _dbcontext.Indicators.AsNoTracking();
                // Apply filtering if provided
                if (!string.IsNullOrWhiteSpace(valueFilter))
                {
                    indicatorsQuery = indicatorsQuery.Where(i => i.Value.Contains(valueFilter));
                }
                // Type and status names are converted through Indicator's own parsing helpers
                // before filtering; a null or empty array means no filter on that field.
                var typesArray = types?.Select(t => Indicator.StringToIndicatorType(t)).ToArray();
                if (typesArray != null && typesArray.Length != 0)
                {
                    indicatorsQuery = indicatorsQuery.Where(i => typesArray.Contains(i.Type));
                }
                var statusesArray = statuses?.Select(s => Indicator.StringToIndicatorStatus(s)).ToArray();
                if (statusesArray != null && statusesArray.Length != 0)
                {
                    indicatorsQuery = indicatorsQuery.Where(i => statusesArray.Contains(i.Status));
                }
                // Filter by attribute name and value
                if (!string.IsNullOrWhiteSpace(attributeName))
                {
                    // The name and value filters are separate Any conditions, so different
                    // attributes can satisfy them. With attributes country=x and asn=y,
                    // attributeName "country" with attributeValue "y" still matches.
                    indicatorsQuery = indicatorsQuery.Where(i =>
                        i.IndicatorAttributes.Any(a =>
                            a.Name.Equals(attributeName)));
                }

                if (!string.IsNullOrWhiteSpace(attributeValue))
                {
                    indicatorsQuery = indicatorsQuery.Where(i =>
                        i.IndicatorAttributes.Any(a =>
                            a.Value.Equals(attributeValue)));
                }
                // Apply sorting
                indicatorsQuery = ApplyOrderByToIndicatorQuery(indicatorsQuery, orderBy);
                // Only the exact lower-case string "desc" reverses the order; "DESC" or
                // "descending" keep ascending order.
                if (orderDirection == "desc")
                {
                    indicatorsQuery = indicatorsQuery.Reverse();
                }
                // The total is counted on the filtered, sorted query before paging, so it covers
                // every matching indicator.
                var totalIndicators = await indicatorsQuery.CountAsync();
                _logger.LogDebug("Got {Count} Indicators in results.", totalIndicators);
                // Apply pagination
                indicatorsQuery = indicatorsQuery
                    .Skip((pageNumber - 1) * pageSize)
                    .Take(pageSize);
                // Type, status and attribute type are turned into strings inside the final
                // projection; EF Core evaluates such calls in a top-level projection on the client
                // after reading the columns.
                var indicators = await indicatorsQuery.Select(r => new PublicApiV1IndicatorOutputDto
                {
                    Id = r.Id,
                    Value = r.Value,
                    Score = r.Score,
                    Type = Indicator.GetIndicatorTypeAsString(r.Type),
                    Status = Indicator.GetIndicatorStatusAsString(r.Status),
                    Sources = r.Sources,
                    Attributes = r.IndicatorAttributes.Select(a => new PublicApiV1IndicatorAttributeOutputDto
                    {
                        Id = a.Id,
                        Type = IndicatorAttribute.GetIndicatorAttributeTypeAsString(a.Type),
                        Name = a.Name,
                        Value = a.Value,
                        CreatedAt = a.CreatedAt,
                        UpdatedAt = a.UpdatedAt
                    }).ToList(),
                    CreatedAt = r.CreatedAt,
                    UpdatedAt = r.UpdatedAt,
                    LastIngestedAt = r.LastIngestedAt,
                    ExpiresAt = r.ExpiresAt
                }).ToListAsync();
                _logger.LogDebug("Exiting GetIndicatorsAsync successfully");
                // TotalPages rounds up: 101 matches with pageSize 50 give 3 pages.
                return new ServiceResponse<PublicApiV1GetIndicatorsOutputDto>(true, ResponseStatus.Ok,
                    new PublicApiV1GetIndicatorsOutputDto
                    {
                        RequestParameters = new RequestParametersDto()
                        {
                            ValueFilter = valueFilter,
                            Type = types,
                            Status = statuses,
                            AttributeName = attributeName,
                            AttributeValue = attributeValue,
                            OrderBy = orderBy,
                            OrderDirection = orderDirection,
                            PageNumber = pageNumber,
                            PageSize = pageSize
                        },
                        CurrentPage = pageNumber,
                        IndicatorsPerPage = pageSize,
                        TotalPages = (int)Math.Ceiling((double)totalIndicators / pageSize),
                        TotalIndicators = totalIndicators,
                        Indicators = indicators
                    });
            }
            catch (Exception exc)
            {
                _logger.LogError("Error in PublicApi_GetIndicatorsAsync: {Msg}", exc.Message);
                _logger.LogDebug(exc.ToString());
                return new ServiceResponse<PublicApiV1GetIndicatorsOutputDto>(false, ResponseStatus.BackendError, "Unexpected error encountered while retrieving Indicators.");
            }
        }

        /// <summary>
        /// Update Indicator
        /// </summary>
        /// <param name="id"></param>
        /// <param name="input"></param>
        /// <returns>ServiceResponse & Indicator</returns>
        public async Task<ServiceResponse<PublicApiV1IndicatorOutputDto>> PublicApi_UpdateIndicatorAsync(long id, PublicApiV1IndicatorInputDto input)
        {
            // Replaces the stored indicator's fields with the input as a whole. The value is taken
            // when it changed and no other indicator holds it; score, status, sources, attributes
            // and ExpiresAt are always taken from the input, and absent sources or attributes
            // clear the stored ones. Everything is saved in one SaveChangesAsync, and the updated
            // entity is returned as a DTO.
            try
            {
                _logger.LogDebug("Running PublicApi_UpdateIndicatorAsync with id: {Id}.", id);
                var dbIndicator = await _dbcontext.Indicators.Where(i => i.Id == id).Include(i => i.IndicatorAttributes).FirstOrDefaultAsync();
                if (dbIndicator == null)
                {
                    _logger.LogWarning("Indicator with Id: {Id} not found", id);
                    return new ServiceResponse<PublicApiV1IndicatorOutputDto>(false, ResponseStatus.NotFound, $"Indicator with Id: {id} not found");
                }

                _logger.LogDebug("Indicator found with Value: {Value}", dbIndicator.Value);
                // The indicator was loaded with tracking, so every change below is picked up by
                // the single save at the end.
                _dbcontext.Attach(dbIndicator);
                // update Indicator Value in Database
                if (dbIndicator.Value != input.Value && input.Value != null)
                {
                    // check that Indicator is not alreay in Database
                    var duplicate = await _dbcontext.Indicators.Where(i => i.Id != id).Where(i => i.Value == input.Value).FirstOrDefaultAsync();
                    // Another indicator with the requested value makes the request BadRequest
                    // before anything is saved; the value is compared as given, not lower-cased.
                    if (duplicate != null)
                    {
                        _logger.LogWarning("Indicator with Value: {Value} already exist in Database.", input.Value);
                        return new ServiceResponse<PublicApiV1IndicatorOutputDto>(false, ResponseStatus.BadRequest, "Indicator with Value: " + input.Value + " already exist in Database.");
                    }
                    else
                    {
                        dbIndicator.Value = input.Value; _dbcontext.Entry(dbIndicator).Property(x => x.Value).IsModified = true;
                        // if the value has changed, attempt to update the type as well
                        var newType = await Helpers.Utils.GuessIndicatorTypeAsync(input.Value);
                        // The type is re-guessed from the new value and written only when it
                        // differs, so after a value change the stored type follows the guess for
                        // the new value.
                        if (dbIndicator.Type != newType) { dbIndicator.Type = newType; _dbcontext.Entry(dbIndicator).Property(x => x.Type).IsModified = true; }
                    }
                }
                // update Indicator Score in Database
                if (dbIndicator.Score != input.Score) { dbIndicator.Score = input.Score.Value; _dbcontext.Entry(dbIndicator).Property(x => x.Score).IsModified = true; }
                // update Indicator Status in Database
                var newStatus = Indicator.StringToIndicatorStatus(input.Status);
                // The status string is parsed by Indicator.StringToIndicatorStatus, and the result
                // is written only when it differs.
                if (dbIndicator.Status != newStatus) { dbIndicator.Status = newStatus; _dbcontext.Entry(dbIndicator).Property(x => x.Status).IsModified = true; }
                // update Indicator Sources in Database
                if (input.Sources != null && input.Sources.Count > 0)
                {
                    // Sources are replaced by the input list. Stored names also in the input keep
                    // their CreatedAt and get a fresh UpdatedAt, input names not yet stored are
                    // created, and stored names missing from the input are dropped. Stored [a, b]
                    // with input [b, c] becomes [b, c], with b keeping its creation time.
                    var sources = new List<IndicatorSource>();
                    foreach (var item in dbIndicator.Sources)
                    {
                        if (input.Sources.Contains(item.Name)) sources.Add(new IndicatorSource { Name = item.Name, CreatedAt = item.CreatedAt, UpdatedAt = _dateTimeProvider.UtcNow });
                    }

                    foreach (var source in input.Sources)
                    {
                        if (!dbIndicator.Sources.Any(s => s.Name == source))
                        {
                            sources.Add(new IndicatorSource { Name = source, CreatedAt = _dateTimeProvider.UtcNow, UpdatedAt = _dateTimeProvider.UtcNow });
                        }
                    }
                    dbIndicator.Sources = sources;
                }
                else
                {
                    // If the input.Source is null, clear all existing sources
                    dbIndicator.Sources = new List<IndicatorSource>();
                }
                // Sources are flagged modified on every call, whether they were replaced or
                // cleared.
                _dbcontext.Entry(dbIndicator).Property(x => x.Sources).IsModified = true;
                // update Indicator attributes in Database
                if (input.Attributes != null && input.Attributes.Count > 0)
                {
                    // Attributes are matched by Name and parsed Type together. A stored attribute
                    // with a match takes the input value and a fresh UpdatedAt even if the value
                    // is equal; one without a match is deleted. An absent or empty input list
                    // deletes all attributes.
                    foreach (var attr in dbIndicator.IndicatorAttributes)
                    {
                        var inputAttr = input.Attributes.Where(a => a.Name == attr.Name && IndicatorAttribute.StringToIndicatorAttributeType(a.Type) == attr.Type).FirstOrDefault();
                        if (inputAttr != null)
                        {
                            // update attribute that already exist in Indicator record
                            attr.Value = inputAttr.Value; attr.UpdatedAt = _dateTimeProvider.UtcNow;
                        }
                        else
                        {
                            // remove attribute that does not exist in input record
                            _dbcontext.IndicatorAttributes.Remove(attr);
                        }
                    }
                    // add new attributes 
                    foreach (var attribute in input.Attributes)
                    {
                        // New input attributes are added linked to the indicator. The Any check
                        // reads the indicator's collection, which EF Core fixes up as each new
                        // attribute is tracked, so an input listing the same Name and Type twice
                        // adds it only once.
                        if (!dbIndicator.IndicatorAttributes.Any(a => a.Name == attribute.Name && a.Type == IndicatorAttribute.StringToIndicatorAttributeType(attribute.Type)))
                        {
                            await _dbcontext.IndicatorAttributes.AddAsync(new IndicatorAttribute
                            {
                                Type = IndicatorAttribute.StringToIndicatorAttributeType(attribute.Type),
                                Name = attribute.Name,
                                Value = attribute.Value,
                                CreatedAt = _dateTimeProvider.UtcNow,
                                UpdatedAt = _dateTimeProvider.UtcNow,
                                Indicator = dbIndicator
                            });
                        }
                    }
                }
                else
                {
                    // If the input.Attributes is null, clear all existing indicator attributes
                    _dbcontext.IndicatorAttributes.RemoveRange(dbIndicator.IndicatorAttributes);
                }
                // update UpdatedAt and LastIngestedAt field
                dbIndicator.UpdatedAt = _dateTimeProvider.UtcNow; _dbcontext.Entry(dbIndicator).Property(x => x.UpdatedAt).IsModified = true;
                dbIndicator.LastIngestedAt = _dateTimeProvider.UtcNow; _dbcontext.Entry(dbIndicator).Property(x => x.LastIngestedAt).IsModified = true;
                // update ExpiresAt field
                dbIndicator.ExpiresAt = DateTime.Parse(input.ExpiresAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind); _dbcontext.Entry(dbIndicator).Property(x => x.ExpiresAt).IsModified = true;
                // update DB
                _logger.LogDebug("saving changes");
                // ExpiresAt, set just above, is parsed with the invariant culture and
                // RoundtripKind, so an ISO 8601 string ending in Z yields a UTC DateTime. A string
                // that does not parse throws before this save, and the catch returns BackendError.
                await _dbcontext.SaveChangesAsync();
                _logger.LogDebug("Exiting PublicApi_UpdateIndicatorAsync successfully");
                // The DTO is built from the tracked entity after the save, so newly added
                // attributes carry their database-assigned Ids.
                return new ServiceResponse<PublicApiV1IndicatorOutputDto>(true, ResponseStatus.Ok, new PublicApiV1IndicatorOutputDto
                {
                    Id = dbIndicator.Id,
                    Value = dbIndicator.Value,
                    Score = dbIndicator.Score,
                    Type = Indicator.GetIndicatorTypeAsString(dbIndicator.Type),
                    Status = Indicator.GetIndicatorStatusAsString(dbIndicator.Status),
                    Sources = dbIndicator.Sources,
                    Attributes = dbIndicator.IndicatorAttributes.Select(a => new PublicApiV1IndicatorAttributeOutputDto
                    {
                        Id = a.Id,
                        Type = IndicatorAttribute.GetIndicatorAttributeTypeAsString(a.Type),
                        Name = a.Name,
                        Value = a.Value,
                        CreatedAt = a.CreatedAt,
                        UpdatedAt = a.UpdatedAt
                    }).ToList(),
                    CreatedAt = dbIndicator.CreatedAt,
                    UpdatedAt = dbIndicator.UpdatedAt,
                    LastIngestedAt = dbIndicator.LastIngestedAt,
                    ExpiresAt = dbIndicator.ExpiresAt
                });
            }
            catch (Exception exc)
            {
                _logger.LogError("Error in PublicApi_UpdateIndicatorAsync: {Msg}", exc.Message);
                _logger.LogDebug(exc.ToString());
                return new ServiceResponse<PublicApiV1IndicatorOutputDto>(false, ResponseStatus.BackendError, $"Unexpected error encountered while updating Indicator with id: {id}");
            }
        }

        /// <summary>
        /// Update Indicator
        /// </summary>
        /// <param name="value"></param>
        /// <param name="input"></param>
        /// <returns>ServiceResponse & Indicator</returns>
        public async Task<ServiceResponse<PublicApiV1IndicatorOutputDto>> PublicApi_UpdateIndicatorAsync(string value, PublicApiV1IndicatorInputDto input)
        {
            try
            {
                _logger.LogDebug("Running PublicApi_UpdateIndicatorAsync with value: {Value}.", value);
                // Looks up the indicator by exact value only to get its Id, then delegates to the
                // Id overload. Through EF Core's identity resolution, that overload's query
                // returns the same tracked instance found here.
                var indicator = await _dbcontext.Indicators.Where(i => i.Value == value).FirstOrDefaultAsync();
                if (indicator == null)
                {
                    _logger.LogWarning("Indicator with value: {Value} not found", value);
                    return new ServiceResponse<PublicApiV1IndicatorOutputDto>(false, ResponseStatus.NotFound, $"Indicator with value: {value} not found");
                }

                _logger.LogDebug("Indicator found with Value: {Value}", indicator.Value);
                return await PublicApi_UpdateIndicatorAsync(indicator.Id, input);
            }
            catch (Exception exc)
            {
                _logger.LogError("Error in PublicApi_UpdateIndicatorAsync by value: {Msg}", exc.Message);
                _logger.LogDebug(exc.ToString());
                return new ServiceResponse<PublicApiV1IndicatorOutputDto>(false, ResponseStatus.BackendError, $"Unexpected error encountered while updating Indicator with value: {value}");
            }
        }

        /// <summary>
        /// Update Indicators in bulk
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<ServiceResponse<object>> PublicApi_UpdateIndicatorsAsync(ICollection<PublicApiV1BulkUpdateIndicatorInputDto> input)
        {
            // Updates each input indicator in turn through the Id overload, each with its own
            // save, so successes are kept even when others fail. Failures become warning strings
            // and the call still succeeds with OkWithWarnings; only an empty input returns
            // BadRequest.
            try
            {
                _logger.LogDebug("Running PublicApi_UpdateIndicatorsAsync with {Count} indicators.", input.Count);
                if (input.Count == 0)
                {
                    return new ServiceResponse<object>(false, ResponseStatus.BadRequest, "No indicators where provided.");
                }
                List<string> warningsList = new();
                foreach (var indicator in input)
                {
                    // Copies the bulk item into a single-update input; Id must be present because
                    // .Value is read from it. An exception here leaves the loop for the outer
                    // catch, with earlier items already saved.
                    var resp = await PublicApi_UpdateIndicatorAsync(indicator.Id.Value, new PublicApiV1IndicatorInputDto()
                    {
                        Value = indicator.Value,
                        Score = indicator.Score,
                        Status = indicator.Status,
                        Sources = indicator.Sources,
                        Attributes = indicator.Attributes,
                        ExpiresAt = indicator.ExpiresAt
                    });
                    if (!resp.Success)
                    {
                        warningsList.Add($"Error updating Indicator with Id: {indicator.Id}, Value: {indicator.Value}, Error: {resp.Description}");
                        // A failed item may leave its changes tracked; clearing stops the next
                        // item's SaveChangesAsync from writing them.
                        _dbcontext.ChangeTracker.Clear();
                        continue;
                    }
                }
                if (warningsList.Count > 0)
                {
                    // Success stays true with OkWithWarnings, and the data is the warning list,
                    // one entry per failed item with its Id, Value and failure description.
                    return new ServiceResponse<object>(true, ResponseStatus.OkWithWarnings, "Some indicators were not updated successfully.", warningsList);
                }
                _logger.LogDebug("Exiting PublicApi_UpdateIndicatorsAsync successfully");
                return new ServiceResponse<object>(true, ResponseStatus.Ok);
            }
            catch (Exception exc)
            {
                _logger.LogError("Error in PublicApi_UpdateIndicatorAsync: {Msg}", exc.Message);
                _logger.LogDebug(exc.ToString());
                return new ServiceResponse<object>(false, ResponseStatus.BackendError, "Unexpected error encountered while updating Indicators");
            }
        }
    }
}
