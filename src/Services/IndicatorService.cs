/*
 * Maintains the indicator table through one Entity Framework context that every method shares.
 * Imports arrive from ImportIndicatorsFromFileAsync or from a caller's list and go to
 * CreateIndicatorsAsync. That method normalizes and deduplicates values, then hands batches of up
 * to 10,000 to AddOrUpdateIndicatorInDbAsync, which merges each one with its stored row and saves
 * it; the change tracker is cleared after every batch. Bulk status changes, expiry changes and
 * deletes start from either the query built by BuildInidcatorsSearchQuery or an id list handled in
 * GetIndicatorsSearchQueryAsync, and each runs as a set-based statement. Exports select enabled
 * rows or a rule-based filter, and the public API has its own filtered paging and full-record
 * updates.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq.Expressions;
using BrameRix.Data;
using BrameRix.Dtos.IndicatorsDtos;
using BrameRix.Dtos.PublicAPI.v1.IndicatorsDtos;
using BrameRix.Dtos.SettingsDto.ExportsDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Models.QueryBuilder;
using BrameRix.Services.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace BrameRix.Services;

/// <summary>
/// Every method uses the same context instance, so entities tracked by one call stay tracked for
/// the next until a save or an explicit clear. The import path relies on clearing the tracker,
/// while single-record updates rely on entities loaded with tracking.
/// </summary>
public class IndicatorService : IIndicatorService
{
    /// <summary>
    /// Context shared by all methods. Reads meant only for output use AsNoTracking, while reads
    /// that lead to changes either load tracked entities or attach them before flagging properties.
    /// </summary>
    private BrameRixContext _dbcontext;
    /// <summary>
    /// Source of UtcNow and MaxValue for import, update and expiry timestamps.
    /// ExpireExpiredIndicatorAsync and DeleteExpiredIndicatorAsync read DateTime.UtcNow directly,
    /// so those two follow the system clock instead.
    /// </summary>
    private readonly IDateTimeProvider _dateTimeProvider;
    private readonly ILogger<IndicatorService> _logger;
    private const int ExpiryDaysAfterReactivation = 42;

    public IndicatorService(
        BrameRixContext dbcontext,
        Microsoft.Extensions.Options.IOptions<BrameRix.Helpers.AppConfig> options,
        IDateTimeProvider dateTimeProvider,
        ILogger<IndicatorService> logger)
    {
        _dbcontext = dbcontext;
        _dateTimeProvider = dateTimeProvider;
        _logger = logger;
    }

    /// <summary>
    /// Runs the shared import pipeline for indicators paired with their attributes. The
    /// request-level status, score, expiry days and source name fill in any field an indicator
    /// leaves unset. Returns added, updated and skipped totals summed over all batches. A batch
    /// whose merge fails stops the import and its failure is returned; earlier batches stay saved.
    /// </summary>
    public async Task<ServiceResponse<CreateIndicatorsOutputDto>> CreateIndicatorsAsync(
        ICollection<KeyValuePair<Indicator, ICollection<IndicatorAttribute>>> indicators,
        IndicatorStatus? status,
        long? score,
        long? expireAfter,
        string sourceName,
        ExistingExpiryHandling existingExpiryHandling)
    {
        try
        {
            _logger.LogDebug("Running CreateIndicatorsAsync with {Count} indicators.", indicators.Count);

            var outputDto = new CreateIndicatorsOutputDto
            {
                AddedIndicators = 0,
                UpdatedIndicators = 0,
                SkippedIndicators = 0
            };

            // fix any value fields before adding them to the database
            foreach (var (key, _) in indicators)
            {
                // Values are trimmed and lowercased in place on the caller's Indicator objects, so
                // " Evil.COM " and "evil.com" become the same key before deduplication and the
                // database lookup. A null value stays null.
                key.Value = key?.Value?.Trim().ToLower();
            }

            // deduplicate the indicators by value
            var distinctIndicators = new List<KeyValuePair<Indicator, ICollection<IndicatorAttribute>>>(indicators.Count);
            // DistinctBy keeps the first pair for each value and drops the later ones along with
            // their attributes. For example, three entries with value "evil.com" leave only the
            // first one's score, status and attributes.
            distinctIndicators.AddRange(indicators.DistinctBy(x => x.Key.Value));


            // Divide our list of indicators into batches of 10000
            var indicatorsBatches = distinctIndicators.Chunk(10000);
            // Decimal division keeps the fraction so Ceiling can round up: 25,000 distinct values
            // give 2.5 and so 3 batches of 10,000, 10,000 and 5,000. The result is only used in
            // the progress log.
            var totalNumberOfBatches = (int)Math.Ceiling(distinctIndicators.Count / 10000m);

            _logger.LogDebug("started adding Indicators into database");
            var currentBatchNumber = 1;
            foreach (var batch in indicatorsBatches)
            {
                _logger.LogDebug("Adding {Count} indicators from batch {CurrentBatchNumber}/{TotalNumberOfBatches} ...", batch.Length, currentBatchNumber, totalNumberOfBatches);
                // Each batch is merged and saved by its own call, so earlier batches stay in the
                // database even if a later one fails.
                var result = await AddOrUpdateIndicatorInDbAsync(batch, status, score, expireAfter, sourceName, existingExpiryHandling);
                if (result.Success)
                {
                    outputDto.AddedIndicators += result.Data.Item1;
                    outputDto.UpdatedIndicators += result.Data.Item2;
                    outputDto.SkippedIndicators += result.Data.Item3;
                }
                else
                {
                    _dbcontext.ChangeTracker.Clear();
                    return new(false, result.StatusCode, result.ErrorSummary!);
                }

                // Clearing after each saved batch drops every entity that batch tracked, which
                // keeps memory bounded to one batch. The next batch, whose stored rows come from
                // AsNoTracking queries, then attaches them to an empty tracker.
                _dbcontext.ChangeTracker.Clear();
                currentBatchNumber++;
            }

            _logger.LogDebug("finished adding Indicators into database");

            _dbcontext.ChangeTracker.Clear();

            _logger.LogDebug("Exiting CreateIndicatorsAsync successfully");
            return new(true, ResponseStatus.Ok, outputDto);
        }
        catch (Exception e)
        {
            // The exception is logged and turned into a BackendError response and is never
            // rethrown; every public method below follows the same pattern.
            _logger.LogError(e, "Error in CreateIndicatorsAsync: {Msg}", e.Message);
            _logger.LogDebug(e.ToString());
            return new(false, ResponseStatus.BackendError, "Unexpected error encountered while Importing indicators from file.");
        }
    }

    /// <summary>
    /// Reads plain-text uploads line by line, keeps only indicator values, and imports them through
    /// CreateIndicatorsAsync with the given status, score, expiry days and source. The expiry of
    /// existing rows is replaced rather than kept. Each line becomes an indicator with no
    /// attributes, so the pipeline's type detection, score rules and source rules apply unchanged.
    /// </summary>
    public async Task<ServiceResponse<ImportIndicatorsFromFileOutputDto>> ImportIndicatorsFromFileAsync(
        ICollection<IFormFile> files,
        IndicatorStatus status,
        long score,
        long expireAfter,
        string sourceName
    )
    {
        try
        {
            _logger.LogDebug("Running ImportIndicatorsFromFileAsync with {Count} Indicators Files", files.Count);

            var outputDto = new ImportIndicatorsFromFileOutputDto
            {
                AddedIndicators = 0,
                UpdatedIndicators = 0,
                SkippedIndicators = 0
            };

            // read content of provided text files in `files`
            _logger.LogDebug("iterating over input files to read them.");
            // Lines from all files are gathered into one list before filtering, so a value that
            // appears in two files is imported once.
            Collection<string> filesLines = [];
            foreach (var file in files)
            {
                _logger.LogDebug("working on File: {FileName}", file.FileName);
                using var reader = new StreamReader(file.OpenReadStream());
                // Peek returns -1 only at end of stream, so while it is non-negative ReadLineAsync
                // has a line to return and the null-forgiving operator holds.
                while (reader.Peek() >= 0)
                {
                    // Each line is trimmed before storing, so indented values do not become
                    // separate entries. The '#' and '//' comment markers below are also detected
                    // after trimming.
                    filesLines.Add((await reader.ReadLineAsync())!.Trim());
                }
            }

            // normalize the list to only contain values (no empty lines or comments)
            ICollection<string> indicators =
                filesLines
                    .Where(line => !string.IsNullOrWhiteSpace(line) && !line.StartsWith('#') && !line.StartsWith("//"))
                    .Distinct()
                    .ToList();

            // Convert the list of all indicators into the Kayvalue pair object
            var keyValuePairIndicators = indicators.Select(i => new KeyValuePair<Indicator, ICollection<IndicatorAttribute>>(new Indicator { Value = i }, Array.Empty<IndicatorAttribute>())).ToList();

            // Use CreateIndicatorAsync to add the new indicators to the Database
            var result = await CreateIndicatorsAsync(keyValuePairIndicators, status, score, expireAfter, sourceName, ExistingExpiryHandling.Replace);

            // CreateIndicatorsAsync reports failure when it throws or when a batch fails.
            if (result.Success is false)
            {
                return new(false, ResponseStatus.BackendError, "Unexpected error encountered while importing Indicators from files.");
            }
            _logger.LogDebug("saving changes to database");
            await _dbcontext.SaveChangesAsync();

            // Return results
            outputDto.AddedIndicators = result.Data!.AddedIndicators;
            outputDto.UpdatedIndicators = result.Data!.UpdatedIndicators;
            outputDto.SkippedIndicators = result.Data!.SkippedIndicators;

            _logger.LogDebug("Exiting ImportIndicatorsFromFileAsync successfully");
            return new(true, ResponseStatus.Ok, outputDto);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error in ImportIndicatorsFromFileAsync: {Msg}", e.Message);
            _logger.LogDebug(e.ToString());
            return new(false, ResponseStatus.BackendError, "Unexpected error encountered while importing Indicators from files.");
        }
    }

    /// <summary>
    /// Merges one batch into the database and returns the (added, updated, skipped) counts. It
    /// loads the stored rows for the batch's values in one query. For each indicator it resolves
    /// status, score, expiry and sources from the indicator, the request fallbacks and the stored
    /// row. It then either creates a new row or flags only the changed columns of the stored one.
    /// Everything is written by one SaveChangesAsync at the end, so a BadRequest return or an
    /// exception part-way leaves the batch unsaved and its tracked entities for the caller to
    /// clear.
    /// </summary>
    internal async Task<ServiceResponse<(long, long, long)>> AddOrUpdateIndicatorInDbAsync(
        ICollection<KeyValuePair<Indicator, ICollection<IndicatorAttribute>>> indicatorsBatch,
        IndicatorStatus? status,
        long? score,
        long? expireAfter,
        string sourceName,
        ExistingExpiryHandling existingExpiryHandling
    )
    {
        try
        {
            // normalize the list of indicators to get the values of the indicators
            var indicatorsValues = indicatorsBatch.Select(x => x.Key.Value).ToList();

            // Retrieve indicators from db whos `value` is in the list of indicators
            List<Indicator> dbIndicators = await _dbcontext.Indicators
                .AsNoTracking()
                .Where(i => indicatorsValues.Contains(i.Value))
                .Include(i => i.IndicatorAttributes)
                .ToListAsync();

            // init counters
            long addedIndicators = 0;
            long updatedIndicators = 0;
            long skippedIndicators = 0;

            // init timestamp target list
            List<Indicator> timestampedIndicators = new();
            // These lists collect every entity touched in the batch, so that all of them receive
            // one shared UpdatedAt value after the loop.
            List<IndicatorAttribute> timestampedAttributes = new();
            List<IndicatorSource> timestampedSources = new();

            // Build a dictionary for O(1) lookup by value
            var dbIndicatorsByValue = new Dictionary<string, Indicator>(dbIndicators.Count);
            // Stored rows are indexed by value. TryAdd keeps the first row if two stored rows
            // share a value. Rows with a null value are left out, so an incoming null value never
            // matches an existing row.
            foreach (var dbI in dbIndicators)
            {
                if (dbI.Value is not null) dbIndicatorsByValue.TryAdd(dbI.Value, dbI);
            }

            // Loop over `indicators` list
            foreach (var (indicator, indicatorAttrs) in indicatorsBatch)
            {
                Indicator? dbIndicator = null;

                // Check if the indicator already exits in the `dbIndicators` list; find it in the dictionary
                if (indicator.Value is not null) dbIndicatorsByValue.TryGetValue(indicator.Value, out dbIndicator);
                // Status is resolved in this order: the indicator's own status unless Unknown,
                // then the request status unless null or Unknown, then Enabled for a new value or
                // a stored Expired row, and otherwise the stored status. For example, a stored
                // Disabled row imported with no status stays Disabled, while a stored Expired row
                // comes back Enabled.
                IndicatorStatus newStatus;
                if (indicator.Status != IndicatorStatus.Unknown)
                {
                    newStatus = indicator.Status;
                }
                else if (status != null && status != IndicatorStatus.Unknown)
                {
                    newStatus = status.Value;
                }
                else if (dbIndicator == null || dbIndicator.Status == IndicatorStatus.Expired)
                {
                    newStatus = IndicatorStatus.Enabled;
                }
                else
                {
                    newStatus = dbIndicator.Status;
                }

                // Resolve score: explicit indicator score takes priority over the request-level score
                if ((indicator.Score == 0 && score is null or 0) || (indicator.Score is < 1 or > 10 && score is null))
                {
                    // Returning here abandons the whole batch, including indicators already
                    // handled in this loop, because the save only happens after the loop.
                    return new(false, ResponseStatus.BadRequest, "Indicator: " + indicator.Value + " does not have a score set, please pass a score value between 1 and 10.");
                }

                // An indicator score from 1 to 10 is used as is. Otherwise the request score
                // applies, raised to the stored score when that is higher. For example, request 5
                // with stored 8 keeps 8, request 5 with stored 3 gives 5, and an indicator score
                // of 7 gives 7 whatever is stored.
                long newScore;
                if (indicator.Score > 0 && indicator.Score <= 10)
                {
                    newScore = indicator.Score;
                }
                else
                {
                    newScore = (dbIndicator != null && dbIndicator.Score > score!.Value) ? dbIndicator.Score : score!.Value;
                }

                // Resolve ExpiresAt from the import parameters
                if (indicator.ExpiresAt == DateTime.MinValue && expireAfter is null or 0)
                {
                    return new(false, ResponseStatus.BadRequest, "Indicator: " + indicator.Value + " does not have an ExpiresAt set, please pass an ExpiresAt value.");
                }

                // An explicit ExpiresAt on the indicator wins; DateTime.MinValue means unset.
                // Otherwise expireAfter days are added to the current time, -1 gives the
                // provider's MaxValue, and any other negative number falls back to 30 days. For
                // example, expireAfter 14 gives now plus 14 days, and expireAfter -5 gives now
                // plus 30 days.
                DateTime newExpiresAt;

                if (indicator.ExpiresAt != DateTime.MinValue)
                {
                    newExpiresAt = indicator.ExpiresAt;
                }
                else if (expireAfter > 0)
                {
                    // convert `expiresAt` field from days to a {datetime} object
                    newExpiresAt = _dateTimeProvider.UtcNow.AddDays((double)expireAfter);
                }
                else if (expireAfter == -1)
                {
                    newExpiresAt = _dateTimeProvider.MaxValue;
                }
                else
                {
                    newExpiresAt = _dateTimeProvider.UtcNow.AddDays(30);
                }

                // Resolve sources: use indicator's sources or fallback to the method's sourceName
                if (indicator.Sources?.Count == 0 && String.IsNullOrWhiteSpace(sourceName))
                {
                    // This exception is caught by the method's own catch, so the batch is
                    // abandoned with a BackendError response rather than BadRequest.
                    throw new InvalidDataException("Indicator: " + indicator.Value + " does not have a source set, please pass a source name.");
                }

                // Source names set on the indicator take precedence; otherwise the single request
                // source name is used.
                List<string> newSources;
                if (indicator.Sources is not null && indicator.Sources.Count > 0)
                {
                    newSources = indicator.Sources.Select(s => s.Name).ToList();
                }
                else
                {
                    newSources = new List<string>(1) { sourceName! };
                }

                // Check if indicator don't already exist in database
                if (dbIndicator is null)
                {
                    // Create new indicator
                    var newIndicator = new Indicator
                    {
                        Value = indicator.Value,
                        Score = newScore
                    };

                    // Detect indicator type
                    if (indicator.Type == IndicatorType.Unknown || indicator.Type == default)
                    {
                        // Type is only guessed when the caller left it unset or Unknown, and the
                        // helper's answer decides whether the value is kept just below.
                        newIndicator.Type = await BrameRix.Helpers.Utils.GuessIndicatorTypeAsync(indicator.Value);
                    }
                    else
                    {
                        newIndicator.Type = indicator.Type;
                    }

                    // skip NotSupported and Unknown types
                    if (newIndicator.Type == IndicatorType.NotSupported || newIndicator.Type == IndicatorType.Unknown)
                    {
                        // Skipped values are counted, and nothing is added for them, not even
                        // their attributes or sources.
                        _logger.LogDebug("Indicator: ({Value}) type is {Type}, skipping it...", indicator.Value, newIndicator.Type);
                        skippedIndicators++;
                        continue;
                    }

                    // Set indicator status
                    newIndicator.Status = newStatus;

                    // Add sources to the indicator
                    newIndicator.Sources = newSources.Select(s => new IndicatorSource { Name = s, CreatedAt = _dateTimeProvider.UtcNow }).ToList();
                    // New sources join the timestamp list, so their UpdatedAt is replaced with the
                    // batch time after the loop.
                    timestampedSources.AddRange(newIndicator.Sources);

                    // Set indicator timestamps
                    newIndicator.CreatedAt = _dateTimeProvider.UtcNow;
                    // CreatedAt and LastIngestedAt each read the clock separately, so they can
                    // differ slightly from each other and from the batch UpdatedAt set after the
                    // loop.
                    timestampedIndicators.Add(newIndicator);
                    newIndicator.LastIngestedAt = _dateTimeProvider.UtcNow;

                    // Set indicator expiry date
                    newIndicator.ExpiresAt = newExpiresAt;

                    // Add indicator to database
                    await _dbcontext.Indicators.AddAsync(newIndicator);

                    // Add indicator attributes to Database
                    foreach (var attr in indicatorAttrs ?? Enumerable.Empty<IndicatorAttribute>())
                    {
                        // Attributes are linked through the Indicator navigation rather than an
                        // id, because the new row has no key until SaveChangesAsync. EF Core fills
                        // in the foreign key when it inserts both.
                        var newIndicator_attr = new IndicatorAttribute
                        {
                            Name = attr.Name,
                            Value = attr.Value,
                            Type = attr.Type,
                            CreatedAt = _dateTimeProvider.UtcNow,
                            Indicator = newIndicator
                        };
                        timestampedAttributes.Add(newIndicator_attr);
                        await _dbcontext.IndicatorAttributes.AddAsync(newIndicator_attr);
                    }

                    addedIndicators++;
                }
                else
                {
                    // Attach the DB entity to the context so the Set* methods can set IsModified precisely
                    _dbcontext.Indicators.Attach(dbIndicator);

                    // toBeSaved means LastIngestedAt and UpdatedAt must be refreshed. dbNeedsSave
                    // records only a status change, which decides how Disabled and Whitelisted
                    // rows are counted below.
                    bool toBeSaved = false, dbNeedsSave = false;
                    // Captured before the status changes, so KeepLater looks at whether the row
                    // was active before this import.
                    bool isCurrentActive = dbIndicator.Status == IndicatorStatus.Enabled || dbIndicator.Status == IndicatorStatus.Review;

                    // check if score has changed
                    if (dbIndicator.Score != newScore)
                    {
                        _logger.LogDebug("Indicator ({Value}) Score is {OldScore}, updating to {NewScore}", indicator.Value, dbIndicator.Score, newScore);
                        dbIndicator.Score = newScore;
                        // Only flagged properties are written, so the UPDATE touches just the
                        // columns this import changed.
                        _dbcontext.Entry(dbIndicator).Property(x => x.Score).IsModified = true;
                        toBeSaved = true;
                    }

                    // check if status has changed
                    if (dbIndicator.Status != newStatus)
                    {
                        _logger.LogDebug("Indicator ({Value}) Status is {OldStatus}, updating to {NewStatus}", indicator.Value, GetIndicatorStatusAsString(dbIndicator.Status), GetIndicatorStatusAsString(newStatus));
                        dbIndicator.Status = newStatus;
                        _dbcontext.Entry(dbIndicator).Property(x => x.Status).IsModified = true;

                        // Moving to Expired pins ExpiresAt to now. The later expiry update only
                        // runs for rows that end Enabled or Review, so it does not overwrite this
                        // value.
                        if (newStatus == IndicatorStatus.Expired)
                        {
                            // force the expiration date
                            dbIndicator.ExpiresAt = _dateTimeProvider.UtcNow;
                            _dbcontext.Entry(dbIndicator).Property(x => x.ExpiresAt).IsModified = true;
                        }
                        toBeSaved = true;
                        dbNeedsSave = true;
                    }

                    // Keep a later existing expiry date of previously active indicators when requested
                    DateTime effectiveExpiresAt = existingExpiryHandling == ExistingExpiryHandling.KeepLater
                        && isCurrentActive && dbIndicator.ExpiresAt > newExpiresAt
                        ? dbIndicator.ExpiresAt
                        : newExpiresAt;

                    // Update expiry once status is resolved
                    if ((dbIndicator.Status == IndicatorStatus.Enabled || dbIndicator.Status == IndicatorStatus.Review) && dbIndicator.ExpiresAt != effectiveExpiresAt)
                    {
                        // With KeepLater, a row that was Enabled or Review before this import
                        // keeps a later stored expiry: a stored expiry 60 days ahead against an
                        // imported 30 days stays at 60. With Replace, or for a row that was not
                        // active before, the import's date is written whenever the row is now
                        // Enabled or Review. Rows that end Disabled, Whitelisted or Expired keep
                        // their stored ExpiresAt.
                        _logger.LogDebug("Indicator ({Value}) ExpiresAt is {OldExpiresAt}, updating to {NewExpiresAt}", indicator.Value, dbIndicator.ExpiresAt, effectiveExpiresAt);
                        dbIndicator.ExpiresAt = effectiveExpiresAt;
                        _dbcontext.Entry(dbIndicator).Property(x => x.ExpiresAt).IsModified = true;
                        toBeSaved = true;
                    }

                    // Rows that are Enabled, Expired or Review after resolution take in the
                    // incoming sources and attributes. They always count as updated and always get
                    // a fresh LastIngestedAt, even when nothing differs.
                    if (dbIndicator.Status == IndicatorStatus.Enabled || dbIndicator.Status == IndicatorStatus.Expired || dbIndicator.Status == IndicatorStatus.Review)
                    {
                        // Add missing sources or update existing ones
                        foreach (var newSourceName in newSources)
                        {
                            // Sources are matched by exact name. A new name is appended, while a
                            // known one only gets a fresh UpdatedAt and keeps its CreatedAt.
                            var existingSource = dbIndicator.Sources.FirstOrDefault(s => s.Name == newSourceName);
                            if (existingSource == null)
                            {
                                var newSource = new IndicatorSource { Name = newSourceName, CreatedAt = _dateTimeProvider.UtcNow };
                                timestampedSources.Add(newSource);
                                dbIndicator.Sources.Add(newSource);
                                // The whole Sources value is flagged as modified, so the appended
                                // entry and any refreshed UpdatedAt are written together with the
                                // indicator.
                                _dbcontext.Entry(dbIndicator).Property(x => x.Sources).IsModified = true;
                            }
                            else
                            {
                                timestampedSources.Add(existingSource);
                                _dbcontext.Entry(dbIndicator).Property(x => x.Sources).IsModified = true;
                            }
                        }

                        // update indicator attributes
                        foreach (var attr in indicatorAttrs ?? Enumerable.Empty<IndicatorAttribute>())
                        {
                            // Attributes are matched by name only. A known name with the same
                            // value is left untouched and keeps its UpdatedAt, while a different
                            // value overwrites the stored one.
                            var existingAttr = dbIndicator.IndicatorAttributes.FirstOrDefault(x => x.Name == attr.Name);

                            // add the attribute to the indicator if not present
                            if (existingAttr == null)
                            {
                                var a = new IndicatorAttribute
                                {
                                    Name = attr.Name,
                                    Value = attr.Value,
                                    Type = attr.Type,
                                    CreatedAt = _dateTimeProvider.UtcNow,
                                    Indicator = dbIndicator
                                };
                                timestampedAttributes.Add(a);
                                // Linked through the navigation to the stored indicator, which
                                // already has a key, so the new row is inserted under it on save.
                                await _dbcontext.IndicatorAttributes.AddAsync(a);
                            }
                            else if (existingAttr.Value != attr.Value)
                            {
                                // Only the Value column is flagged, so the attribute's other
                                // columns are not rewritten.
                                _dbcontext.Attach(existingAttr);
                                existingAttr.Value = attr.Value;
                                _dbcontext.Entry(existingAttr).Property(x => x.Value).IsModified = true;
                                timestampedAttributes.Add(existingAttr);
                            }
                        }

                        updatedIndicators++;
                        toBeSaved = true;
                    }
                    else if (dbIndicator.Status == IndicatorStatus.Disabled || dbIndicator.Status == IndicatorStatus.Whitelisted)
                    {
                        // Disabled and Whitelisted rows take no sources or attributes from the
                        // import. They count as updated only when this import changed their
                        // status; a change to the score alone is still saved but counted as
                        // skipped.
                        if (dbNeedsSave)
                        {
                            updatedIndicators++;
                        }
                        else
                        {
                            skippedIndicators++;
                        }
                    }

                    // If an save is required add the indicator to the global list
                    if (toBeSaved)
                    {
                        // Only rows with a change, or with an Enabled, Expired or Review status,
                        // reach this point, so an untouched Disabled row keeps its old timestamps.
                        timestampedIndicators.Add(dbIndicator);
                        dbIndicator.LastIngestedAt = _dateTimeProvider.UtcNow;
                        _dbcontext.Entry(dbIndicator).Property(x => x.LastIngestedAt).IsModified = true;
                    }
                }

                // make sure to empty the parsed indicator content before going to the next loop
                dbIndicator = null;
            }

            // Update Timestamps in timestamped list
            var now = _dateTimeProvider.UtcNow;

            // One timestamp is used for the whole batch, so every added or changed indicator and
            // attribute gets the same UpdatedAt.
            foreach (var indicator in timestampedIndicators)
            {
                indicator.UpdatedAt = now;
                _dbcontext.Entry(indicator).Property(x => x.UpdatedAt).IsModified = true;
            }

            foreach (var attribute in timestampedAttributes)
            {
                attribute.UpdatedAt = now;
                _dbcontext.Entry(attribute).Property(x => x.UpdatedAt).IsModified = true;
            }

            // Sources get no IsModified call of their own, since their new UpdatedAt is carried
            // inside the indicator's Sources value flagged earlier.
            foreach (var source in timestampedSources)
            {
                source.UpdatedAt = now;
            }

            // save all changes to the database
            _logger.LogDebug("saving changes to database");
            // This is the single save for the batch: new rows, attribute inserts and flagged
            // columns all reach the database in this call.
            await _dbcontext.SaveChangesAsync();

            return new(true, ResponseStatus.Ok, (addedIndicators, updatedIndicators, skippedIndicators));
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error in AddOrUpdateIndicatorInDbAsync: {Msg}", e.Message);
            _logger.LogDebug(e.ToString());
            return new(false, ResponseStatus.BackendError, "Unexpected error encountered while adding indicator to Database.");
        }
    }

    /// <summary>
    /// Maps a status to its name for debug logs; any value outside the five listed ones prints as
    /// "Unknown".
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
        return "Unknown";
    }

    /// <summary>
    /// Builds, without running it, the filtered and ordered query behind the indicator list, bulk
    /// actions and counts. Filters combine with AND: type in TypeFilter, status in StatusFilter,
    /// and the value containing every search term. Nothing is read until the caller enumerates or
    /// counts the result, and entities come back untracked.
    /// </summary>
    public IQueryable<Indicator> BuildInidcatorsSearchQuery(GetIndicatorsInputDto input, bool includeIndicatorAttributes = true)
    {
        // project indicators from the database to new list of {Indicators}
        var query = _dbcontext.Indicators
            .AsNoTracking();

        if (includeIndicatorAttributes)
        {
            // Attributes are included by default; the bulk DeleteIndicatorAsync asks for the query
            // without them.
            query = query.Include(i => i.IndicatorAttributes);
        }

        // apply indicator type filtering
        if (input.TypeFilter.Count > 0)
        {
            _logger.LogDebug("setting TypeFilter to Type with Id: {Ids}", string.Join(", ", input.TypeFilter.Select(x => x.ToString())));
            // Contains on the list becomes an IN condition over the selected types. An empty
            // filter adds no condition at all.
            query = query.Where(r => input.TypeFilter.Contains(r.Type));
        }

        // apply indicator status filtering
        if (input.StatusFilter.Count > 0)
        {
            _logger.LogDebug("setting StatusFilter to Status with Id: {Ids}", string.Join(", ", input.StatusFilter.Select(x => x.ToString())));
            query = query.Where(r => input.StatusFilter.Contains(r.Status));
        }

        // apply search only if search terms were provided
        if (input.Search.Count > 0)
        {
            _logger.LogDebug("setting Search Query to : {Query}", string.Join(", ", input.Search));

            // Terms are trimmed and lowercased, and are compared against the lowercased value, so
            // matching ignores case.
            var queries = input.Search.Select(q => q.Trim().ToLower()).ToList();

            foreach (var queryTerm in queries)
            {
                // only target the one's that contains the searchQuery
                Expression<Func<Indicator, bool>> p = PredicateBuilder.False<Indicator>();
                p = p.Or(indicator =>
                    indicator.Value.ToLower().Contains(queryTerm));
                // Each term adds its own Where, so every term must appear: searching "evil" and
                // "com" matches "evil.com" but not "evil.org". Starting from
                // PredicateBuilder.False and OR-ing one clause leaves just that clause.
                query = query.Where(p);
            }
        }

        // do the ordering
        _logger.LogDebug("setting OrderBy to : {OrderBy}", input.OrderBy);
        // Ordering by expiry pushes Disabled/Whitelisted indicators with no real expiry
        // to the end of the list, regardless of indicator ID.
        if (string.Equals(input.OrderBy, "expiresAt", StringComparison.OrdinalIgnoreCase))
        {
            // In ascending order, Disabled and Whitelisted rows sort as DateTime.MaxValue and fall
            // after every real date, with ties broken by Id.
            query = query.OrderBy(i => (i.Status == IndicatorStatus.Disabled || i.Status == IndicatorStatus.Whitelisted) ? DateTime.MaxValue : i.ExpiresAt)
                .ThenBy(i => i.Id);
        }
        else
        {
            query = ApplyOrderByToIndicatorQuery(query, input.OrderBy);
        }
        if (input.DescendingOrder)
        {
            _logger.LogDebug("setting DescendingOrder");
            // Reverse flips the ordering set above, including the Id tie-breaker. Descending
            // expiry order therefore puts Disabled and Whitelisted rows first, and the highest Id
            // first among equal keys.
            query = query.Reverse();
        }
        return query;
    }


    /// <summary>
    /// Maps a case-insensitive column name to an ascending order with Id as the secondary key. A
    /// null or unknown name orders by Id alone.
    /// </summary>
    private IQueryable<Indicator> ApplyOrderByToIndicatorQuery(IQueryable<Indicator> query, string? orderBy)
    {
        // by default sorting the results by indicator Id
        return orderBy?.ToLower() switch // results are secondarily sorted by id
        {
            "id" => query.OrderBy(i => i.Id),
            "value" => query.OrderBy(i => i.Value).ThenBy(i => i.Id),
            "score" => query.OrderBy(i => i.Score).ThenBy(i => i.Id),
            "type" => query.OrderBy(i => i.Type).ThenBy(i => i.Id),
            "status" => query.OrderBy(i => i.Status).ThenBy(i => i.Id),
            "createdat" => query.OrderBy(i => i.CreatedAt).ThenBy(i => i.Id),
            "updatedat" => query.OrderBy(i => i.UpdatedAt).ThenBy(i => i.Id),
            "lastingestedat" => query.OrderBy(i => i.LastIngestedAt).ThenBy(i => i.Id),
            "expiresat" => query.OrderBy(i => i.ExpiresAt).ThenBy(i => i.Id),
            _ => query.OrderBy(i => i.Id)
        };
    }
    /// <summary>
    /// Returns one page of the search plus two counts: the rows that match the search and all rows
    /// in the table. Pages are 1-based, so page 3 with size 50 skips 100 rows and takes 50. The
    /// page is projected straight into output objects inside the query, attributes included.
    /// </summary>
    public async Task<ServiceResponse<GetIndicatorsOutputDto>> GetIndicatorsAsync(GetIndicatorsInputDto input)
    {
        try
        {
            _logger.LogDebug("Running GetIndicatorsAsync with Search: {SearchQuery}, TypeFilter: {TypeFilters} , StatusFilter: {StatusFilter} ,PageSize: {PageSize} ,PageNumber: {PageNumber} ,OrderBy: {OrderBy} ,DescendingOrder: {DescendingOrder}", string.Join(",", input.Search), string.Join(", ", input.TypeFilter.Select(s => s.ToString())), string.Join(", ", input.StatusFilter.Select(s => s.ToString())), input.PageSize, input.PageNumber, input.OrderBy, input.DescendingOrder);

            // Get search result base query
            var indicatorsSearchQuery = BuildInidcatorsSearchQuery(input);


            // Counted before paging, so the figure covers all matches and not just the returned
            // page.
            var searchResultIndicatorsCount = await indicatorsSearchQuery.CountAsync();

            _logger.LogDebug("Got {Count} Indicators", searchResultIndicatorsCount);

            // count number of indicators in the database in total
            var allIndicatorsCount = await _dbcontext.Indicators
                .AsNoTracking()
                .CountAsync();

            _logger.LogDebug("BrameRix has a total of {Count} Indicators.", allIndicatorsCount);

            // apply pagination on query
            indicatorsSearchQuery = indicatorsSearchQuery.Skip((input.PageNumber - 1) * input.PageSize)
                .Take(input.PageSize);

            // Make database outputDtos from the retrieved paginated indicators list
            var indicatorsOuputDto = await indicatorsSearchQuery.Select(r => new IndicatorOutputDto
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
            return new(true, ResponseStatus.Ok, new GetIndicatorsOutputDto
            {
                Indicators = indicatorsOuputDto,
                PageNumber = input.PageNumber,
                PageSize = input.PageSize,
                Search = input.Search,
                OrderBy = input.OrderBy,
                DescendingOrder = input.DescendingOrder,

                SearchResultIndicatorsCount = searchResultIndicatorsCount,
                TotalIndicatorsCount = allIndicatorsCount
            });
        }
        catch (Exception e)
        {
            _logger.LogError("Error in GetIDSRulesAsync: {Msg}", e.Message);
            _logger.LogDebug(e.ToString());
            return new(false, ResponseStatus.BackendError, "Unexpected error encountered while retrieving Indicators.");
        }
    }

    /// <summary>
    /// Returns export rows (id, type, value, score) chosen by SelectIndicatorsForExportAsync,
    /// ordered by type, then score, then id, so the output order is stable between runs. With
    /// limitRulesCount only the first 10 rows of that order are returned. Failures return
    /// BackendError with the exception message in the summary.
    /// </summary>
    public async Task<ServiceResponse<ICollection<ExportIndicatorDto>>> GetIndicatorsForExportsAsync(bool useCustomFiltrationSettings, QueryBuilderRulesGroup CustomFiltrationSettings, bool limitRulesCount)
    {
        try
        {
            _logger.LogDebug("Running GetIndicatorsForExportsAsync with useCustomFiltrationSettings: {UseCustomFiltrationSettings} , limitRulesCount: {Count}", useCustomFiltrationSettings, limitRulesCount);


            // Select the `Indicators` according to FiltrationSetting
            var selectedIndicatorsForExports = await SelectIndicatorsForExportAsync(useCustomFiltrationSettings, CustomFiltrationSettings);

            // provide output dtos
            IQueryable<Indicator> query = selectedIndicatorsForExports.OrderBy(i => i.Type)
                            .ThenBy(i => i.Score)
                            .ThenBy(i => i.Id);

            if (limitRulesCount)
            {
                query = query.Take(10);
            }

            // Projected inside the query, so only the four export columns are read from the
            // database.
            var exportIndicatorDto = await query.Select(i => new ExportIndicatorDto(i.Id, i.Type, i.Value, i.Score)).ToListAsync();
            _logger.LogDebug("Exiting GetIndicatorsForExportsAsync successfully");
            return new(true, ResponseStatus.Ok, exportIndicatorDto);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error in GetIndicatorsForExportsAsync: {Msg}", e.Message);
            _logger.LogDebug(e.ToString());
            return new(false, ResponseStatus.BackendError, "Unexpected error encountered while retrieving Indicators, message: " + e.Message + ".");
        }
    }


    /// <summary>
    /// Fetches one indicator by primary key, untracked and with its attributes, and maps it to the
    /// output object. A missing id gives NotFound.
    /// </summary>
    public async Task<ServiceResponse<IndicatorOutputDto>> GetIndicatorAsync(long id)
    {
        try
        {
            _logger.LogDebug("Running GetIndicatorAsync with id: {Id}.", id);

            // query the requested indicator with the given id
            var indicator = await _dbcontext.Indicators
                .AsNoTracking()
                .Where(i => i.Id == id)
                .Include(i => i.IndicatorAttributes)
                .FirstOrDefaultAsync();

            // check if it was found
            if (indicator == null)
            {
                _logger.LogWarning("Indicator with Id: {Id} not found", id);
                return new(false, ResponseStatus.NotFound, $"Indicator with Id: {id} not found");
            }

            _logger.LogDebug("Indicator found with Value: {Value}", indicator.Value);


            _logger.LogDebug("Exiting GetIndicatorAsync successfully");
            // return it
            return new(true, ResponseStatus.Ok, new IndicatorOutputDto
            {
                Id = indicator!.Id,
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
        catch (Exception e)
        {
            _logger.LogError("Error in GetIndicatorAsync: {Message}", e.Message);
            _logger.LogDebug(e.ToString());
            return new(false, ResponseStatus.BackendError, $"Unexpected error encountered while retrieving indicator with id: {id}.");
        }
    }

    /// <summary>
    /// Same as GetIndicatorAsync, but matches the stored value with an equality test done by the
    /// database. Imports store values trimmed and lowercased.
    /// </summary>
    public async Task<ServiceResponse<IndicatorOutputDto>> GetIndicatorByValueAsync(string value)
    {
        try
        {
            _logger.LogDebug("Running GetIndicatorByValueAsync with value: {Value}.", value);

            // query the requested indicator with the given value
            var indicator = await _dbcontext.Indicators
                .AsNoTracking()
                .Where(i => i.Value == value)
                .Include(i => i.IndicatorAttributes)
                .FirstOrDefaultAsync();

            // check if it was found
            if (indicator == null)
            {
                _logger.LogWarning("Indicator with value: {Value} not found", value);
                return new(false, ResponseStatus.NotFound, "Indicator with value: " + value + " not found");
            }

            _logger.LogDebug("Exiting GetIndicatorByValueAsync successfully");
            // return it
            return new(true, ResponseStatus.Ok, new IndicatorOutputDto
            {
                Id = indicator!.Id,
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
        catch (Exception e)
        {
            _logger.LogError("Error in GetIndicatorByValueAsync: {Message}", e.Message);
            _logger.LogDebug(e.ToString());
            return new(false, ResponseStatus.BackendError, "Unexpected error encountered while retrieving indicator with value: " + value + ".");
        }
    }

    /// <summary>
    /// Collects the distinct source names used across all indicators. Distinct Sources values are
    /// read from the database first, then flattened and deduplicated by name in memory, so
    /// indicators with identical source lists are transferred once.
    /// </summary>
    public async Task<ServiceResponse<GetIndicatorsStatsOutputDto>> GetIndicatorsStatsAsync()
    {
        try
        {
            _logger.LogDebug("Running GetIndicatorsStatsAsync.");

            // Download the sources of all indicators
            var indicators = await _dbcontext.Indicators
                .AsNoTracking()
                .Select(i => i.Sources)
                .Distinct()
                .ToListAsync();

            var listOfSources = indicators
                .SelectMany(s => s)
                .Select(s => s.Name)
                .Distinct()
                .ToList();


            _logger.LogDebug("Exiting GetIndicatorsStatsAsync successfully");
            return new(true, ResponseStatus.Ok, new GetIndicatorsStatsOutputDto
            {
                Sources = listOfSources
            });
        }
        catch (Exception e)
        {
            _logger.LogError("Error in GetIndicatorsStatsAsync: " + e.Message);
            _logger.LogDebug(e.ToString());
            return new(false, ResponseStatus.BackendError, "Unexpected error encountered while retrieving Indicators Stats.");
        }
    }

    /// <summary>
    /// Sets the status of the rows chosen by GetIndicatorsSearchQueryAsync, either all search
    /// results or an id list, in one UPDATE statement that bypasses the change tracker. Counting
    /// first turns an empty selection into NotFound before any write. Setting Expired also writes
    /// ExpiresAt as the same instant in a separate UPDATE run before the status change.
    /// </summary>
    public async Task<ServiceResponse<bool>> SetIndicatorStatusAsync(IndicatorsActionInputDto input, IndicatorStatus newStatus)
    {
        try
        {
            _logger.LogDebug("Running SetIndicatorStatusAsync with ApplyActionOnAllSearchResults: {ApplyActionOnAllSearchResults}", input.ApplyActionOnAllSearchResults);

            // set the time once before any operations
            var now = _dateTimeProvider.UtcNow;

            // query the indicators
            var selectedIndicators = await GetIndicatorsSearchQueryAsync(input.ApplyActionOnAllSearchResults, input.SearchParameters, input.Indicators);

            // Return any appropriated failure
            if (selectedIndicators.Success == false || selectedIndicators.Data == null)
            {
                // Passes on the selection's own error code and summary, such as BadRequest when no
                // search parameters or ids were given.
                return new(false, selectedIndicators.StatusCode, selectedIndicators.ErrorSummary!);
            }
            else if (await selectedIndicators.Data.CountAsync() == 0)
            {
                return new(false, ResponseStatus.NotFound, "Indicators were not found with provided input.");
            }

            // Check if applying `newStatus` is Expired; update expiresAt
            if (newStatus == IndicatorStatus.Expired)
            {
                await selectedIndicators.Data.ExecuteUpdateAsync(calls => calls
                    .SetProperty(i => i.ExpiresAt, now)
                    .SetProperty(i => i.UpdatedAt, now));
            }

            // Update the status of the filtered searched to `newStatus`
            var updatedCount = await selectedIndicators.Data.ExecuteUpdateAsync(calls => calls
                .SetProperty(i => i.Status, newStatus)
                .SetProperty(i => i.UpdatedAt, now));

            _logger.LogDebug("Exiting SetIndicatorStatusAsync successfully");
            return new(true, ResponseStatus.Ok, true);
        }
        catch (Exception e)
        {
            _logger.LogError("Error in SetIndicatorStatusAsync: {Msg}", e.Message);
            _logger.LogDebug(e.ToString());
            return new(false, ResponseStatus.BackendError, "Unexpected error encountered while setting Indicators status.");
        }
    }

    /// <summary>
    /// Deletes every row chosen by GetIndicatorsSearchQueryAsync in one DELETE statement, without
    /// loading the rows. The selection is built without attributes. An empty selection deletes
    /// nothing and still returns Ok.
    /// </summary>
    public async Task<ServiceResponse<bool>> DeleteIndicatorAsync(IndicatorsActionInputDto input)
    {
        try
        {
            _logger.LogDebug("Running DeleteIndicatorAsync with ApplyActionOnAllSearchResults: {ApplyActionOnAllSearchResults}", input.ApplyActionOnAllSearchResults);

            // query the indicators
            var selectedIndicators = await GetIndicatorsSearchQueryAsync(input.ApplyActionOnAllSearchResults, input.SearchParameters, input.Indicators, false);

            if (selectedIndicators.Success == false || selectedIndicators.Data == null)
            {
                return new(false, selectedIndicators.StatusCode, selectedIndicators.ErrorSummary!);
            }

            // apply the action
            _logger.LogDebug("Deleting Indicators and their attributes...");
            await selectedIndicators.Data!.ExecuteDeleteAsync();

            _logger.LogDebug("Exiting DeleteIndicatorAsync successfully");
            return new(true, ResponseStatus.Ok, true);
        }
        catch (Exception e)
        {
            _logger.LogError("Error in DeleteIndicatorAsync: {Msg}", e.Message);
            _logger.LogDebug(e.ToString());
            return new(false, ResponseStatus.BackendError, "Unexpected error encountered while deleting Indicators.");
        }
    }

    /// <summary>
    /// Loads one indicator with its attributes as tracked entities, marks both for removal, and
    /// deletes them together in one SaveChangesAsync.
    /// </summary>
    public async Task<ServiceResponse<object?>> DeleteIndicatorAsync(long id)
    {
        try
        {
            _logger.LogDebug("Running DeleteIndicatorAsync with id: {Id}", id);
            var indicator = await _dbcontext.Indicators
                .Where(i => i.Id == id)
                .Include(i => i.IndicatorAttributes)
                .FirstOrDefaultAsync();

            // return NotFound if indicator was not found
            if (indicator == null)
            {
                return new(false, ResponseStatus.NotFound, $"Indicator with Id: {id} not found.");
            }

            // otherwise delete the indicator
            _logger.LogDebug("Deleting Indicator with id: {Id}", id);
            _dbcontext.Indicators.Remove(indicator);
            _dbcontext.IndicatorAttributes.RemoveRange(indicator.IndicatorAttributes);

            await _dbcontext.SaveChangesAsync();

            _logger.LogDebug("Exiting DeleteIndicatorAsync successfully");
            // Return Ok if the indicator was deleted successfully
            return new(true, ResponseStatus.Ok);
        }
        catch (Exception e)
        {
            _logger.LogError("Error in DeleteIndicatorAsync with id: {Id}, error: {Msg}", id, e.Message);
            _logger.LogDebug(e.ToString());
            return new(false, ResponseStatus.BackendError, $"Unexpected error encountered while deleting Indicator with id: {id}.");
        }
    }

    /// <summary>
    /// Same as the id overload but matches on the stored value with an equality test; if several
    /// rows share that value, only the first one returned is removed.
    /// </summary>
    public async Task<ServiceResponse<object?>> DeleteIndicatorAsync(string value)
    {
        try
        {
            _logger.LogDebug("Running DeleteIndicatorAsync with value: {Value}", value);
            var indicator = await _dbcontext.Indicators
                .Where(i => i.Value == value)
                .Include(i => i.IndicatorAttributes)
                .FirstOrDefaultAsync();

            // return NotFound if indicator was not found
            if (indicator == null)
            {
                return new(false, ResponseStatus.NotFound, "Indicator with value: " + value + " not found.");
            }

            // otherwise delete the indicator
            _logger.LogDebug("Deleting Indicator with value: {Value}", value);
            _dbcontext.Indicators.Remove(indicator);
            _dbcontext.IndicatorAttributes.RemoveRange(indicator.IndicatorAttributes);

            await _dbcontext.SaveChangesAsync();

            _logger.LogDebug("Exiting DeleteIndicatorAsync successfully");
            // Return Ok if the indicator was deleted successfully
            return new(true, ResponseStatus.Ok);
        }
        catch (Exception e)
        {
            _logger.LogError("Error in DeleteIndicatorAsync with value: {Value}, error: {Msg}", value, e.Message);
            _logger.LogDebug(e.ToString());
            return new(false, ResponseStatus.BackendError, "Unexpected error encountered while deleting Indicator with value: " + value + ".");
        }
    }

    /// <summary>
    /// Loads the matching rows only to learn whether any exist, then deletes them with one DELETE
    /// statement built from the same filter. Ids that match nothing are ignored, and NotFound is
    /// returned only when none of them match.
    /// </summary>
    public async Task<ServiceResponse<object?>> DeleteIndicatorsAsync(ICollection<long> ids)
    {
        try
        {
            _logger.LogDebug("Running DeleteIndicatorsAsync with {Count} Ids.", ids.Count);

            // query all the ids at once
            var indicatorsQuery = _dbcontext.Indicators
                .Where(i => ids.Contains(i.Id))
                .Include(i => i.IndicatorAttributes);

            var indicators = await indicatorsQuery.ToListAsync();

            // return NotFound if indicator was not found
            if (indicators.Count == 0)
            {
                return new(false, ResponseStatus.NotFound, $"Indicators with supplied Ids were not found.");
            }

            // otherwise delete the indicators
            _logger.LogDebug("Deleting Indicators with ids: {Ids}", string.Join(",", ids));

            await indicatorsQuery.ExecuteDeleteAsync();

            _logger.LogDebug("Exiting DeleteIndicatorsAsync successfully");
            // Return Ok if the indicators were deleted successfully
            return new(true, ResponseStatus.Ok);

        }
        catch (Exception e)
        {
            _logger.LogError("Error in DeleteIndicatorsAsync with {Count} ids, error: {Msg}", ids.Count, e.Message);
            _logger.LogDebug(e.ToString());
            return new(false, ResponseStatus.BackendError, $"Unexpected error encountered while bulk deleting {ids.Count} Indicators.");
        }
    }

    /// <summary>
    /// Same as the id version, but filters on exact values; values that match nothing are ignored.
    /// </summary>
    public async Task<ServiceResponse<object?>> DeleteIndicatorsAsync(ICollection<string> values)
    {
        try
        {
            _logger.LogDebug("Running DeleteIndicatorsAsync with {Count} Values.", values.Count);

            // query all the Values at once
            var indicatorsQuery = _dbcontext.Indicators
                .Where(i => values.Contains(i.Value))
                .Include(i => i.IndicatorAttributes);

            var indicators = await indicatorsQuery.ToListAsync();

            // return NotFound if indicator was not found
            if (indicators.Count == 0)
            {
                return new(false, ResponseStatus.NotFound, $"Indicators with supplied Values were not found.");
            }

            // otherwise delete the indicators
            _logger.LogDebug("Deleting Indicators with values: {Values}", string.Join(",", values));

            await indicatorsQuery.ExecuteDeleteAsync();

            _logger.LogDebug("Exiting DeleteIndicatorsAsync successfully");
            // Return Ok if the indicators were deleted successfully
            return new(true, ResponseStatus.Ok);

        }
        catch (Exception e)
        {
            _logger.LogError("Error in DeleteIndicatorsAsync with {Count} values, error: {Msg}", values.Count, e.Message);
            _logger.LogDebug(e.ToString());
            return new(false, ResponseStatus.BackendError, $"Unexpected error encountered while bulk deleting {values.Count} Indicators.");
        }
    }

    /// <summary>
    /// Sets one score on every indicator whose id is listed. The rows are loaded tracked and only
    /// Score and UpdatedAt are flagged. Ids that match nothing are ignored, and an empty match
    /// returns NotFound. The score is written as given, with no
    /// range check here.
    /// </summary>
    public async Task<ServiceResponse<bool>> UpdateIndicatorScoreAsync(UpdateIndicatorsScoreInputDto input)
    {
        try
        {
            _logger.LogDebug($"Running UpdateIndicatorScoreAsync with {input.Indicators.Count} Indicators and Score: {input.Score}");

            // Only ids are taken from the input; the list form lets the filter become an IN
            // condition.
            var inputIndicatorsIds = input.Indicators.Select(i => i.Id).ToList();

            // query all indicators that needs to be updated
            var indicators = await _dbcontext.Indicators
                .Where(i => inputIndicatorsIds.Contains(i.Id))
                .ToListAsync();


            if (indicators == null || indicators.Count == 0)
            {
                _logger.LogWarning("Indicators with Ids: {Ids} were not found.", string.Join(", ", input.Indicators.Select(x => x.Id.ToString())));
                return new(false, ResponseStatus.NotFound, "Indicators with Ids: " + string.Join(",", input.Indicators.Select(x => x.Id.ToString())) + " were not found.");
            }

            indicators.ForEach(indicator =>
            {
                _dbcontext.Attach(indicator);
                indicator.Score = input.Score;
                indicator.UpdatedAt = _dateTimeProvider.UtcNow;

                _dbcontext.Entry(indicator).Property(x => x.Score).IsModified = true;
                _dbcontext.Entry(indicator).Property(x => x.UpdatedAt).IsModified = true;
            });

            _logger.LogDebug("saving changes to database");
            await _dbcontext.SaveChangesAsync();

            _logger.LogDebug("Exiting UpdateIndicatorScoreAsync successfully");
            return new(true, ResponseStatus.Ok, true);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error in UpdateIndicatorScoreAsync: " + e.Message);
            _logger.LogDebug(e.ToString());
            return new(false, ResponseStatus.BackendError, "Unexpected error encountered while setting Indicators status.");
        }
    }

    /// <summary>
    /// Turns every Enabled or Review row whose ExpiresAt is at or before now into Expired, and
    /// stamps UpdatedAt. The rows are loaded tracked, so SaveChangesAsync picks up the changed
    /// Status through change detection along with the flagged properties. An empty match returns Ok
    /// with a message.
    /// </summary>
    public async Task<ServiceResponse<bool>> ExpireExpiredIndicatorAsync()
    {
        try
        {
            _logger.LogDebug("Running ExpireExpiredIndicatorAsync");

            // Get all indicators whose status is "active" and "expiresAt" passed
            var indicators = await _dbcontext.Indicators
                .Where(i => (i.Status == IndicatorStatus.Enabled || i.Status == IndicatorStatus.Review) && i.ExpiresAt <= DateTime.UtcNow)
                .ToListAsync();

            if (indicators == null)
            {
                _logger.LogWarning("Could not retrieve expired Indicators from Database.");
                return new(false, ResponseStatus.NotFound, "Could not retrieve expired Indicators from Database.");
            }

            // handle empty list case
            if (indicators.Count == 0)
            {
                _logger.LogDebug("No Expired Indicators found.");
                return new(true, ResponseStatus.Ok, "No Expired Indicators found.", true);
            }

            _logger.LogDebug("Found {Count} Expired Indicators.", indicators.Count);

            // change all indicator status to be "expired"
            indicators.ForEach(indicator =>
            {
                _dbcontext.Attach(indicator);
                indicator.Status = IndicatorStatus.Expired;
                indicator.UpdatedAt = DateTime.UtcNow;
                _dbcontext.Entry(indicator).Property(x => x.Score).IsModified = true;
                _dbcontext.Entry(indicator).Property(x => x.UpdatedAt).IsModified = true;
            });

            _logger.LogDebug("saving changes to database");
            await _dbcontext.SaveChangesAsync();

            _logger.LogDebug("Exiting ExpireExpiredIndicatorAsync successfully");
            return new(true, ResponseStatus.Ok, true);
        }
        catch (Exception e)
        {
            _logger.LogError("Error in ExpireExpiredIndicatorAsync: " + e.Message);
            _logger.LogDebug(e.ToString());
            return new(false, ResponseStatus.BackendError, "Unexpected error encountered while expiring expired indicators.");
        }
    }

    /// <summary>
    /// Deletes Expired rows whose ExpiresAt lies at least expiredSinceDays days in the past,
    /// together with their attributes. For example, with 7 a row that expired 8 days ago is
    /// removed, while one that expired 6 days ago stays. Rows are removed in batches of 1,000, each
    /// committed by its own save, so an error part-way keeps the batches already deleted.
    /// </summary>
    public async Task<ServiceResponse<bool>> DeleteExpiredIndicatorAsync(int expiredSinceDays)
    {
        try
        {
            _logger.LogDebug("Running DeleteExpiredIndicatorAsync");

            // Get all indicators whose status is "expired" and "expiresAt" exceeds {expiredSinceDays} value
            var indicators = await _dbcontext.Indicators
                .Where(i => i.Status == IndicatorStatus.Expired && i.ExpiresAt.AddDays(expiredSinceDays) <= DateTime.UtcNow)
                .Include(i => i.IndicatorAttributes)
                .ToListAsync();

            if (indicators == null)
            {
                _logger.LogWarning("Could not retrieve expired Indicators from Database.");
                return new(false, ResponseStatus.NotFound, "Could not retrieve expired Indicators from Database.");
            }

            if (indicators.Count == 0)
            {
                _logger.LogDebug("No Expired Indicators found.");
                return new(true, ResponseStatus.Ok, "No Expired Indicators found.", true);
            }

            _logger.LogInformation("Deleting {Count} Expired Indicators that has expired since {Days} days...", indicators.Count, expiredSinceDays);

            // Chunk is lazy, so batches.Count() in the log walks the sequence again to number the
            // batches; 2,500 rows give 3 batches.
            var batches = indicators.Chunk(1000);
            var currentBatchNumber = 1;
            foreach (var batch in batches)
            {
                _logger.LogDebug("deleting {Count} indicators from batch {CurrentBatchNumber}/{TotalNumberOfBatches}", batch.Length, currentBatchNumber, batches.Count());
                foreach (var indicator in batch)
                {
                    // Attributes are removed explicitly next to their indicator, so both deletions
                    // are sent in the same batch save.
                    _dbcontext.Remove(indicator);
                    indicator.IndicatorAttributes.ToList().ForEach(ia =>
                    {
                        _dbcontext.Remove(ia);
                    });
                }
                _logger.LogDebug("saving changes to database");
                await _dbcontext.SaveChangesAsync();
                currentBatchNumber++;
            }

            _logger.LogDebug("Exiting DeleteExpiredIndicatorAsync successfully");
            return new(true, ResponseStatus.Ok, true);
        }
        catch (Exception e)
        {
            _logger.LogError("Error in DeleteExpiredIndicatorAsync: {message}", e.Message);
            _logger.LogDebug(e.ToString());
            return new(false, ResponseStatus.BackendError, "Unexpected error encountered while deleting expired indicators.");
        }
    }

    /// <summary>
    /// Builds the row selection for bulk actions. With applyActionOnAllSearchResults it reuses
    /// BuildInidcatorsSearchQuery on the given parameters; otherwise it filters by the ids of the
    /// given indicators, and uses only those ids. Missing parameters or an empty id list give
    /// BadRequest. Otherwise the query is returned unexecuted, for the caller to update, delete or
    /// count.
    /// </summary>
    internal async Task<ServiceResponse<IQueryable<Indicator>>> GetIndicatorsSearchQueryAsync(bool applyActionOnAllSearchResults, GetIndicatorsInputDto searchParameters, ICollection<BrameRix.Dtos.IndicatorsDtos.IndicatorInputDto> indicators, bool includeIndicatorAttributes = true)
    {
        IQueryable<Indicator> query;
        if (applyActionOnAllSearchResults)
        {
            // ensure searchParameters is not null
            if (searchParameters == null)
            {
                _logger.LogDebug("No search parameters were provided.");
                return new(false, ResponseStatus.BadRequest, "No search parameters were provided.");
            }

            query = BuildInidcatorsSearchQuery(searchParameters, includeIndicatorAttributes);
        }
        else
        {
            // validate and apply indicators filtration
            if (indicators == null || indicators.Count == 0)
            {
                _logger.LogDebug("No Indicators were provided.");
                return new(false, ResponseStatus.BadRequest, "No Indicators were provided.");
            }

            var idsOfIndicatorsToApplyActionOn = indicators.Select(r => r.Id).ToList();
            query = _dbcontext.Indicators
                .Where(i => idsOfIndicatorsToApplyActionOn.Contains(i.Id));

            if (includeIndicatorAttributes)
            {
                query = query.Include(i => i.IndicatorAttributes);
            }
        }
        return new(true, ResponseStatus.Ok, query);
    }
    /// <summary>
    /// Serves the public list endpoint. Optional filters on a value substring, types, statuses,
    /// attribute name and attribute value are applied in that order, followed by ordering and one
    /// page. Each stage is a local function that rewrites the query through ref and leaves it
    /// unchanged when its argument is null (or, for types and statuses, empty). Returns the request
    /// parameters, the filtered total with its page count, and the page, with types and statuses
    /// turned into strings.
    /// </summary>
    public async Task<ServiceResponse<PublicApiV1GetIndicatorsOutputDto>> PublicApi_GetIndicatorsAsync(string? valueFilter, string[]? types, string[]? statuses, string? attributeName, string? attributeValue, string? orderBy, string? orderDirection, int pageNumber, int pageSize)
    {
        try
        {
            // Create stage ftn
            void FilterWithIndicatorValueOnly(ref IQueryable<Indicator> query)
            {
                if (valueFilter == null)
                {
                    _logger.LogDebug("Value filter was not provided.");
                    return;
                }
                _logger.LogDebug("Applying value filter: {valueFilter}", valueFilter);
                // Substring match on the value exactly as given, with no trimming or lowercasing
                // here, so case handling follows the database column's comparison.
                query = query.Where(d => d.Value.Contains(valueFilter));
            }

            void FilterWithType(ref IQueryable<Indicator> query)
            {
                if (types == null || types.Length == 0)
                {
                    _logger.LogDebug("Type filter was not provided.");
                    return;
                }
                _logger.LogDebug("Applying type filter: {types}", types);
                // The strings are converted with Indicator.StringToIndicatorType before filtering,
                // so the database compares enum values. A list, not an array: C# 14 binds an
                // array's Contains to the span overload, which EF Core 9.0.11 cannot evaluate.
                var filteredTypes = types.Select(t => BrameRix.Models.Indicator.StringToIndicatorType(t)).ToList();
                query = query.Where(d => filteredTypes.Contains(d.Type));
            }

            void FilterWithStatus(ref IQueryable<Indicator> query)
            {
                if (statuses == null || statuses.Length == 0)
                {
                    _logger.LogDebug("Status filter was not provided.");
                    return;
                }

                _logger.LogDebug("Applying status filter: {statuses}", statuses);
                var filteredStatuses = statuses.Select(s => BrameRix.Models.Indicator.StringToIndicatorStatus(s)).ToList();
                query = query.Where(d => filteredStatuses.Contains(d.Status));
            }

            void FilterWithAttributeNameOnly(ref IQueryable<Indicator> query)
            {
                if (attributeName == null)
                {
                    _logger.LogDebug("attribute name was not provided.");
                    return;
                }

                _logger.LogDebug("Applying attribute name filter: {attributeName}", attributeName);
                // The name and value filters are separate Any conditions, so they may match
                // different attributes. Name "port" with value "80" matches an indicator that has
                // port=443 and another attribute whose value is 80.
                query = query.Where(d => d.IndicatorAttributes.Any(i => i.Name == attributeName));
            }

            void FilterWithAttributeValueOnly(ref IQueryable<Indicator> query)
            {
                if (attributeValue == null)
                {
                    _logger.LogDebug("attribute value was not provided.");
                    return;
                }

                _logger.LogDebug("Applying attribute value filter: {attributeValue}", attributeValue);
                query = query.Where(d => d.IndicatorAttributes.Any(i => i.Value == attributeValue));
            }

            void ApplyOrderBy(ref IQueryable<Indicator> query)
            {
                _logger.LogDebug("Ordering results by: {orderBy}", orderBy);
                query = orderBy?.ToLower() switch // this must be lower cased
                {
                    "id" => query.OrderBy(d => d.Id),
                    "value" => query.OrderBy(d => d.Value),
                    "status" => query.OrderBy(d => d.Status),
                    "type" => query.OrderBy(d => d.Type),
                    "score" => query.OrderBy(d => d.Score),
                    "createdat" => query.OrderBy(d => d.CreatedAt),
                    "updatedat" => query.OrderBy(d => d.UpdatedAt),
                    "lastingestedat" => query.OrderBy(d => d.LastIngestedAt),
                    "expiresat" => query.OrderBy(d => d.ExpiresAt),
                    _ => query.OrderBy(d => d.Id)
                };
            }

            void ApplyOrderDirection(ref IQueryable<Indicator> query)
            {
                // Only the exact lowercase "desc" reverses the order; any other direction,
                // including "DESC", stays ascending.
                if (orderDirection == "desc")
                {
                    _logger.LogDebug("Order Direction: Descending");
                    query = query.Reverse();
                }
            }

            // Paging is 1-based: page 2 with size 25 skips 25 rows and takes 25. Attributes are
            // loaded only for that page, and the enum fields are turned into strings in memory
            // after the query.
            async Task<List<PublicApiV1IndicatorOutputDto>> RetrieveIndicatorsAsync(IQueryable<Indicator> query)
            {
                // fetch the requested page of indicators
                var paginatedIndicators = await query
                    .Skip((pageNumber - 1) * pageSize)
                    .Take(pageSize)
                    .Include(i => i.IndicatorAttributes)
                    .ToListAsync();

                // Transform Indicators into OutputDtos
                var outputDtos = paginatedIndicators.Select(r => new PublicApiV1IndicatorOutputDto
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
                }).ToList();

                _logger.LogDebug("Found {count} Indicators", outputDtos.Count);

                return outputDtos;
            }

            _logger.LogDebug("Running PublicApi_GetIndicatorsAsync.. with valueFilter: {valueFilter}, statuses: {status}, type: {type}, attributeName: {attributeName}, attributeValue: {attributeValue},  orderBy: {orderBy}, orderDirection: {orderDirection}, pageNumber: {pageNumber}, pageSize: {pageSize}", valueFilter, statuses, types, attributeName, attributeValue, orderBy, orderDirection, pageNumber, pageSize);

            // Build base Query
            var indicators = _dbcontext.Indicators.AsNoTracking();
            // Each of these debug lines runs a separate COUNT query for the current stage, and the
            // count is awaited whether or not debug logging is enabled.
            _logger.LogDebug("Selected {count} Indicators", await indicators.CountAsync());

            // Apply Filtrations
            FilterWithIndicatorValueOnly(ref indicators);
            _logger.LogDebug("Got {count} indicators", await indicators.CountAsync());

            FilterWithType(ref indicators);
            _logger.LogDebug("Got {count} indicators", await indicators.CountAsync());

            FilterWithStatus(ref indicators);
            _logger.LogDebug("Got {count} indicators", await indicators.CountAsync());

            FilterWithAttributeNameOnly(ref indicators);
            _logger.LogDebug("Got {count} indicators", await indicators.CountAsync());

            FilterWithAttributeValueOnly(ref indicators);
            _logger.LogDebug("Got {count} indicators", await indicators.CountAsync());

            // Apply Sorting
            ApplyOrderBy(ref indicators);
            ApplyOrderDirection(ref indicators);

            // Check number of found indicators
            var totalNumber = await indicators.CountAsync();
            _logger.LogDebug("Got {count} filtered indicators.", totalNumber);

            // Retrieve Indicators
            var indicatorsRetrievalResult = await RetrieveIndicatorsAsync(indicators);

            _logger.LogDebug("Exiting PublicApi_GetIndicatorsAsync successfully");
            return new(true, ResponseStatus.Ok, new PublicApiV1GetIndicatorsOutputDto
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
                TotalPages = (int)Math.Ceiling((double)totalNumber / pageSize),
                TotalIndicators = totalNumber,
                Indicators = indicatorsRetrievalResult.ToList()
            });
        }
        catch (Exception e)
        {
            _logger.LogError("Error in PublicApi_GetIndicatorsAsync: {msg}", e.Message);
            _logger.LogDebug(e.ToString());
            return new(false, ResponseStatus.BackendError, "Unexpected error encountered while retrieving Indicators.");
        }
    }

    /// <summary>
    /// Replaces one indicator's fields from the input as a whole record: value (when given and
    /// different), score, status, sources, attributes and ExpiresAt, plus UpdatedAt and
    /// LastIngestedAt. Sources or attributes left empty in the input are cleared. All changes are
    /// written in one save, and the saved state is returned.
    /// </summary>
    public async Task<ServiceResponse<PublicApiV1IndicatorOutputDto>> PublicApi_UpdateIndicatorAsync(long id, PublicApiV1IndicatorInputDto input)
    {
        try
        {
            _logger.LogDebug("Running PublicApi_UpdateIndicatorAsync with id: {Id}.", id);

            // get the requested indicator
            var dbIndicator = await _dbcontext.Indicators
                .Where(i => i.Id == id)
                .Include(i => i.IndicatorAttributes)
                .FirstOrDefaultAsync();

            // check if it was found
            if (dbIndicator == null)
            {
                _logger.LogWarning("Indicator with Id: {Id} not found", id);
                return new(false, ResponseStatus.NotFound, $"Indicator with Id: {id} not found");
            }

            _logger.LogDebug("Indicator found with Value: {Value}", dbIndicator.Value);

            _dbcontext.Attach(dbIndicator);

            // update the indicator record base on the input
            if (dbIndicator.Value != input.Value && input.Value != null)
            {
                // Check if new value already exist.
                var existingIndicator = await _dbcontext.Indicators.Where(i => i.Id != id).Where(i => i.Value == input.Value).FirstOrDefaultAsync();
                // Values stay unique: another row with the requested value makes the update fail
                // with BadRequest before any field is changed.
                if (existingIndicator != null)
                {
                    _logger.LogWarning("Indicator with Value: {Value} already exist in Database.", input.Value);
                    return new(false, ResponseStatus.BadRequest, "Indicator with Value: " + input.Value + " already exist in Database.");
                }

                dbIndicator.Value = input.Value;
                _dbcontext.Entry(dbIndicator).Property(x => x.Value).IsModified = true;

                // Update the Type as well
                var autodetectedType = await BrameRix.Helpers.Utils.GuessIndicatorTypeAsync(input.Value);
                // A changed value is re-typed with the same guessing helper that imports use.
                if (dbIndicator.Type != autodetectedType)
                {
                    dbIndicator.Type = autodetectedType;
                    _dbcontext.Entry(dbIndicator).Property(x => x.Type).IsModified = true;
                }
            }

            if (dbIndicator.Score != input.Score)
            {
                // Score is taken from the input whenever it differs from the stored one.
                dbIndicator.Score = input.Score!.Value;
                _dbcontext.Entry(dbIndicator).Property(x => x.Score).IsModified = true;
            }

            // Status is always converted from the input string and is written if it differs.
            var newStatus = BrameRix.Models.Indicator.StringToIndicatorStatus(input.Status);
            if (dbIndicator.Status != newStatus)
            {
                dbIndicator.Status = newStatus;
                _dbcontext.Entry(dbIndicator).Property(x => x.Status).IsModified = true;
            }

            if (input.Sources != null && input.Sources.Count > 0)
            {
                // Stored sources [A, B] with input [B, C] become [B, C]: B keeps its CreatedAt,
                // both get a new UpdatedAt, and A is dropped.
                var newSources = new List<IndicatorSource>();
                // update all changed and keep old name
                foreach (var fieldedSource in dbIndicator.Sources)
                {
                    if (input.Sources.Contains(fieldedSource.Name))
                    {
                        newSources.Add(new() { Name = fieldedSource.Name, CreatedAt = fieldedSource.CreatedAt, UpdatedAt = _dateTimeProvider.UtcNow });
                    }
                }
                // add all new names
                foreach (var source in input.Sources)
                {
                    if (!dbIndicator.Sources.Any(s => s.Name == source))
                    {
                        newSources.Add(new() { Name = source, CreatedAt = _dateTimeProvider.UtcNow, UpdatedAt = _dateTimeProvider.UtcNow });
                    }
                }
                dbIndicator.Sources = newSources;
            }
            else
            {
                // clear list
                dbIndicator.Sources = new List<IndicatorSource>();
            }
            // always update sources
            _dbcontext.Entry(dbIndicator).Property(x => x.Sources).IsModified = true;


            // update all indicator attributes
            if (input.Attributes != null && input.Attributes.Count > 0)
            {
                // remove attributes
                foreach (var attribute in dbIndicator.IndicatorAttributes)
                {
                    // Attributes are matched on name and type together. A match takes the input
                    // value, and a stored attribute with no match is deleted, so the same name
                    // under a different type is removed and added again.
                    var foundAttribute = input.Attributes.FirstOrDefault(a => a.Name == attribute.Name && BrameRix.Models.IndicatorAttribute.StringToIndicatorAttributeType(a.Type) == attribute.Type);
                    if (foundAttribute != null)
                    {
                        attribute.Value = foundAttribute.Value;
                        attribute.UpdatedAt = _dateTimeProvider.UtcNow;
                    }
                    else
                    {
                        _dbcontext.IndicatorAttributes.Remove(attribute);
                    }
                }
                // add attributes
                foreach (var attribute in input.Attributes)
                {
                    // Input attributes with no stored match on name and type are inserted and
                    // linked through the Indicator navigation.
                    if (!dbIndicator.IndicatorAttributes.Any(a => a.Name == attribute.Name && a.Type == BrameRix.Models.IndicatorAttribute.StringToIndicatorAttributeType(attribute.Type)))
                    {
                        await _dbcontext.IndicatorAttributes.AddAsync(new IndicatorAttribute
                        {
                            Type = BrameRix.Models.IndicatorAttribute.StringToIndicatorAttributeType(attribute.Type),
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
                // clear list of indicator attributes
                _dbcontext.IndicatorAttributes.RemoveRange(dbIndicator.IndicatorAttributes);
            }

            // update timestamps
            dbIndicator.UpdatedAt = _dateTimeProvider.UtcNow;
            _dbcontext.Entry(dbIndicator).Property(x => x.UpdatedAt).IsModified = true;

            dbIndicator.LastIngestedAt = _dateTimeProvider.UtcNow;
            _dbcontext.Entry(dbIndicator).Property(x => x.LastIngestedAt).IsModified = true;
            // ExpiresAt is required and is parsed with the invariant culture. RoundtripKind keeps
            // the kind written in the string, so an ISO 8601 value ending in Z is stored as UTC. A
            // string that does not parse throws, and the catch returns BackendError.
            dbIndicator.ExpiresAt = DateTime.Parse(input.ExpiresAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            _dbcontext.Entry(dbIndicator).Property(x => x.ExpiresAt).IsModified = true;
            _logger.LogDebug("saving changes");
            await _dbcontext.SaveChangesAsync();

            _logger.LogDebug("Exiting PublicApi_UpdateIndicatorAsync successfully");
            // Built from the tracked entity after saving, so ids generated for new attributes are
            // available.
            return new(true, ResponseStatus.Ok, new PublicApiV1IndicatorOutputDto
            {
                Id = dbIndicator!.Id,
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
        catch (Exception e)
        {
            _logger.LogError("Error in PublicApi_UpdateIndicatorAsync: {Msg}", e.Message);
            _logger.LogDebug(e.ToString());
            return new(false, ResponseStatus.BackendError, $"Unexpected error encountered while updating Indicator with id: {id}");
        }
    }

    /// <summary>
    /// Resolves the indicator by exact value, then runs the id overload, so the update rules and
    /// errors are the same for both. The row loaded here is tracked, and the id overload's own
    /// query gets that same instance back from the context.
    /// </summary>
    public async Task<ServiceResponse<PublicApiV1IndicatorOutputDto>> PublicApi_UpdateIndicatorAsync(string value, PublicApiV1IndicatorInputDto input)
    {
        try
        {
            _logger.LogDebug("Running PublicApi_UpdateIndicatorAsync with value: {Value}.", value);

            // query the requested indicator with the given value
            var indicator = await _dbcontext.Indicators
                .Where(i => i.Value == value)
                .FirstOrDefaultAsync();

            // check if it was found
            if (indicator == null)
            {
                _logger.LogWarning("Indicator with value: {Value} not found", value);
                return new(false, ResponseStatus.NotFound, "Indicator with value: " + value + " not found");
            }

            _logger.LogDebug("Indicator found with Value: {Value}", indicator.Value);

            var stat = await PublicApi_UpdateIndicatorAsync(indicator.Id, input);
            return stat;
        }
        catch (Exception e)
        {
            _logger.LogError("Error in PublicApi_UpdateIndicatorAsync by value: {Msg}", e.Message);
            _logger.LogDebug(e.ToString());
            return new(false, ResponseStatus.BackendError, "Unexpected error encountered while updating Indicator with value: " + value);
        }
    }

    /// <summary>
    /// Applies PublicApi_UpdateIndicatorAsync to each item in turn, each with its own save, so
    /// successful items stay saved whatever happens to later ones. Failed items are listed as
    /// warnings, and the result is still a success with OkWithWarnings, even if every item failed.
    /// An empty list gives BadRequest.
    /// </summary>
    public async Task<ServiceResponse<object?>> PublicApi_UpdateIndicatorsAsync(ICollection<PublicApiV1BulkUpdateIndicatorInputDto> input)
    {
        try
        {
            _logger.LogDebug("Running PublicApi_UpdateIndicatorsAsync with {Count} indicators.", input.Count);
            if (input.Count == 0)
            {
                return new(false, ResponseStatus.BadRequest, "No indicators where provided.");
            }

            // we will save all the warnings in this list
            var warningsList = new List<string>();

            // loop over the list of indicators and update each one
            foreach (var indicator in input)
            {
                // An item without an Id throws here; the outer catch then answers BackendError,
                // while items already processed stay saved.
                var temp = await PublicApi_UpdateIndicatorAsync(indicator.Id!.Value, new PublicApiV1IndicatorInputDto()
                {
                    Value = indicator.Value,
                    Score = indicator.Score,
                    Status = indicator.Status,
                    Sources = indicator.Sources,
                    Attributes = indicator.Attributes,
                    ExpiresAt = indicator.ExpiresAt
                });

                if (!temp.Success)
                {
                    warningsList.Add($"Error updating Indicator with Id: {indicator.Id}, Value: {indicator.Value}, Error: {temp.ErrorSummary}");
                    _dbcontext.ChangeTracker.Clear();
                }
            }

            if (warningsList.Count > 0)
            {
                return new(true, ResponseStatus.OkWithWarnings, "Some indicators were not updated successfully.", warningsList);
            }

            _logger.LogDebug("Exiting PublicApi_UpdateIndicatorsAsync successfully");
            return new(true, ResponseStatus.Ok);
        }
        catch (Exception e)
        {
            _logger.LogError("Error in PublicApi_UpdateIndicatorAsync: {Msg}", e.Message);
            _logger.LogDebug(e.ToString());
            return new(false, ResponseStatus.BackendError, "Unexpected error encountered while updating Indicators");
        }
    }

    /// <summary>
    /// Counts the rows the export would contain and finds their latest UpdatedAt. The cast to
    /// DateTime? makes MaxAsync return null for an empty selection instead of throwing.
    /// </summary>
    public async Task<ServiceResponse<ExportItemsCountAndLastUpdateDto>> GetIndicatorsForExportsCountAndLastUpdateAsync(bool useCustomFiltrationSettings, QueryBuilderRulesGroup customFiltrationSettings)
    {
        try
        {
            // Select the `Indicators` according to FiltrationSetting
            var selectedIndicators = await SelectIndicatorsForExportAsync(useCustomFiltrationSettings, customFiltrationSettings);

            var itemsCount = await selectedIndicators.LongCountAsync();
            var latestListUpdate = await selectedIndicators.MaxAsync(i => (DateTime?)i.UpdatedAt);

            return new(true, ResponseStatus.Ok, new ExportItemsCountAndLastUpdateDto(itemsCount, latestListUpdate));
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error in GetIndicatorsForExportsCountAndLastUpdateAsync: {Msg}", e.Message);
            return new(false, ResponseStatus.BackendError, "Unexpected error encountered while counting the indicators of an export, message: " + e.Message + ".");
        }
    }

    /// <summary>
    /// Chooses the export rows. Without custom settings, all Enabled indicators are chosen.
    /// Otherwise QueryBuilderRulesEvaluator turns the rule group into a filter over an Indicator
    /// parameter. The query is returned unexecuted and untracked.
    /// </summary>
    private async Task<IQueryable<Indicator>> SelectIndicatorsForExportAsync(bool useCustomFiltrationSettings, QueryBuilderRulesGroup customFiltrationSettings)
    {
        IQueryable<Indicator> selectedIndicators = _dbcontext.Indicators
                .AsNoTracking();
        // if custom filtration settings were defined, use Rule evalutor to parse the rules to {IQueryable}
        // otherwise just select all active indicators
        if (!useCustomFiltrationSettings)
        {
            _logger.LogDebug("Using default filtration settings");
            return selectedIndicators.Where(i => i.Status == IndicatorStatus.Enabled);
        }

        var query = await QueryBuilderRulesEvaluator.ApplyCustomFiltrationSettingsAsync<Indicator>(
            selectedIndicators,
            customFiltrationSettings,
            Expression.Parameter(typeof(Indicator), nameof(Indicator)));
        return query;
    }

    /// <summary>
    /// Sets one expiry date on the selected indicators with a single UPDATE that also stamps
    /// UpdatedAt. SetDays must be positive or -1: 14 gives now plus 14 days, and -1 gives the
    /// provider's MaxValue. Null, 0 or any other negative value gives BadRequest. The update
    /// applies whatever each row's status is, and an empty selection still returns Ok.
    /// </summary>
    public async Task<ServiceResponse<SetIndicatorsExpiryOutputDto>> SetIndicatorsExpiryAsync(SetIndicatorsExpiryInputDto input)
    {
        // Validate `days`
        if (input.SetDays == null)
        {
            return BadRequestForSetIndicatorsExpiry("No days were provided, please pass a valid number.");
        }
        else if (input.SetDays == 0)
        {
            return BadRequestForSetIndicatorsExpiry("Provided with an invalid amount of days, it must be -1 for infinity or a positive number.");
        }

        // spread input
        var selectedExpiry = input.SetDays.Value;

        try
        {
            // set the time once before any operations
            var now = _dateTimeProvider.UtcNow;

            _logger.LogDebug("Setting indicators expiry date to {Expiry} days", selectedExpiry);

            // query the indicators
            var selectedIndicators = await GetIndicatorsSearchQueryAsync(input.ApplyActionOnAllSearchResults, input.SearchParameters, input.Indicators);

            if (selectedIndicators.Success == false || selectedIndicators.Data == null)
            {
                return new(false, selectedIndicators.StatusCode, selectedIndicators.ErrorSummary!);
            }

            // Calculate and Apply the new expiry date
            DateTime newExpiresAt;
            if (selectedExpiry > 0)
            { // count expire date in days
                newExpiresAt = now.AddDays(selectedExpiry);
            }
            else if (selectedExpiry == -1) // never expire
            {
                newExpiresAt = _dateTimeProvider.MaxValue;
            }
            else
            {
                // Reached only for negative values other than -1, since null and 0 were rejected
                // before the try block.
                return BadRequestForSetIndicatorsExpiry("Provided with an invalid amount of days, it must be -1 for infinity or a positive number.");
            }

            // Apply the expiry date to the selected indicators
            var updatedCount = await selectedIndicators.Data!.ExecuteUpdateAsync(calls => calls
                .SetProperty(i => i.UpdatedAt, now)
                .SetProperty(i => i.ExpiresAt, newExpiresAt));

            _logger.LogDebug("Exiting SetIndicatorsExpiryAsync successfully");
            return new(true, ResponseStatus.Ok);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error in SetIndicatorsExpiryAsync: {msg}", e.Message);
            _logger.LogDebug(e.ToString());
            return new(false, ResponseStatus.BackendError, "Unexpected error encountered while setting indicators expiry date to: " + input.SetDays + " days.");
        }
    }

    /// <summary>
    /// Logs the rejection at debug level and wraps the message in a BadRequest response.
    /// </summary>
    private ServiceResponse<SetIndicatorsExpiryOutputDto> BadRequestForSetIndicatorsExpiry(string errorSummary)
    {
        _logger.LogDebug("Rejected the expiry date request: {ErrorSummary}", errorSummary);
        return new(false, ResponseStatus.BadRequest, errorSummary);
    }
}
