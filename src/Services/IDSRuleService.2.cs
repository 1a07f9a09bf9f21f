/*
 * Imports IDS rule text from uploaded files into the database and reports counts of what happened.
 * Every file is read concurrently, with archives unpacked first, and each trimmed line goes into
 * one shared bag. The distinct lines are then parsed concurrently by ParseIDSRuleAsync. Parsed
 * rules are cut down to one per signature ID and revision, split into batches and passed in turn
 * to AddOrUpdateIdsRuleInDbAsync, whose per-rule statuses feed the added and skipped totals. Any
 * exception along the way becomes a BackendError response instead of escaping.
 */
using Amazon.NetworkFirewall.Model;
using CsvHelper;
using CsvHelper.Configuration;
using BrameRix.Data;
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.Interfaces;
using Microsoft.EntityFrameworkCore;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace BrameRix.Services;

public partial class IDSRuleService : IIDSRuleService
{
    /// <summary>
    /// The three status strings, importOldRuleRev, sourceName, whereToDeploy, clusters and
    /// changedBy are not used here except to be passed unchanged to AddOrUpdateIdsRuleInDbAsync for
    /// every batch.
    /// </summary>
    public async Task<ServiceResponse<ImportRulesFromFileOutputDto>> ImportRulesFromFileAsync(
            ICollection<IFormFile> files,
            string statusForNewRule,
            string statusForNewRuleRev,
            string statusForCurrentRuleRev,
            bool importOldRuleRev,
            string sourceName,
            WhereToDeploy whereToDeploy,
            ICollection<Cluster> clusters,
            string changedBy)
    {
        try
        {
            _logger.LogDebug("Running ImportRulesFromFileAsync with {Count} input files.", files.Count);

            // read the input file(s).
            _logger.LogDebug("iterating over input files in parrallel.");

            // Use ConcurrentBag<T> to collect items without explicit locking in Parallel.ForeachAsync.
            ConcurrentBag<string> rules = [];

            // Files are handled concurrently, so lines from different files land in the bag in no
            // fixed order, and an exception from any file ends the loop and reaches the catch
            // below.
            await Parallel.ForEachAsync(files, async (file, ct) =>
            {
                _logger.LogDebug("working on File: {Name}", file.FileName);

                // Matching is by file-name suffix, ignoring case; a name ending in none of the
                // archive suffixes is read as plain text whatever its extension.
                string[] compressedFileExtensions = [".zip", ".tar", ".tar.gz", ".tgz"];
                string[] extentionsToExtract = [".txt", ".text", ".rule", ".rules"];

                if (Array.Exists(compressedFileExtensions, element => file.FileName.EndsWith(element, StringComparison.OrdinalIgnoreCase)))
                {
                    using MemoryStream fileStream = new();
                    await file.CopyToAsync(fileStream);
                    // The stream is rewound after copying so the extractor reads the archive from
                    // its first byte rather than from the end.
                    fileStream.Position = 0;

                    (List<(string Name, MemoryStream FileStream)> extratedFiles, List<string> ignoredFiles) =
                        await Utils.ExtractFilesFromCompressedFileAsync(file.FileName, fileStream, extentionsToExtract);

                    _logger.LogDebug("Extracted {ExtractedCount} files from compressed file {Name} and Ignored {IgnoredCount}",
                        extratedFiles.Count, file.FileName, ignoredFiles.Count);
                    _logger.LogDebug("Input file: {Name} extracted files: {ExtractedFiles}, Ignored Files: {IgnoredFiles}",
                        file.FileName, string.Join(",", extratedFiles.Select(x => x.Name)), string.Join(",", ignoredFiles));

                    // Only entries with one of the text-rule extensions are returned here; all
                    // other entries appear only in the ignored list and the log.
                    foreach ((string Name, MemoryStream FileStream) i in extratedFiles)
                    {
                        _logger.LogDebug("reading the content of the extracted file: {Name}", i.Name);
                        using StreamReader reader = new(i.FileStream);
                        // Peek returns -1 at end of stream, so this reads every line, blank ones
                        // included, and the parser later classes those as empty.
                        while (reader.Peek() >= 0)
                        {
                            rules.Add((await reader.ReadLineAsync())?.Trim()!);
                        }
                    }
                }
                else
                {
                    using StreamReader reader = new(file.OpenReadStream());
                    while (reader.Peek() >= 0)
                    {
                        rules.Add((await reader.ReadLineAsync())?.Trim()!);
                    }
                }
            });

            // Identical trimmed lines collapse to one before parsing, so a rule repeated word for
            // word across files is parsed once.
            List<string> rulesRaw = [.. rules.Distinct()];

            // This total counts every line read, repeats included, while the other counts come
            // from the distinct lines; two files holding the same 10 lines give 20 here but at
            // most 10 parsed rules.
            long totalNumberOfLinesCount = (long)rules.Count;
            long commentedOrEmptyLinesCount = 0;
            long rulesSuccessfullyParsedCount = 0;
            long rulesFailedParsingCount = 0;
            long rulesAddedCount = 0;
            long rulesSkippedCount = 0;
            long duplicatedRulesInFileCount = 0;

            // Parse the rules.
            _logger.LogDebug("started parsing rules.");

            // Use ConcurrentBag<T> to add items without explicit locking.
            var parsedRules = new ConcurrentBag<ServiceResponse<(IDSRule Rule, ICollection<RuleAttribute> RuleAttributes, StatefulRule StatefulRule)>>();

            // ParseIDSRuleAsync is called with false as its second argument, and every result,
            // failures included, is kept for the statistics below.
            await Parallel.ForEachAsync(rulesRaw, async (rule, ct) =>
            {
                ServiceResponse<(IDSRule Rule, ICollection<RuleAttribute> RuleAttributes, StatefulRule StatefulRule)> parsedRule =
                        await ParseIDSRuleAsync(rule, false);

                parsedRules.Add(parsedRule);

                if (parsedRule.Success)
                {
                    _logger.LogTraceIfDebugBuild("rule parsed successfully SID: {sid}, Msg: {msg}",
                        [parsedRule.Data.Rule?.SignatureId!, parsedRule.Data.Rule?.SignatureMessage!]);
                }
                else if (parsedRule.StatusCode is ResponseStatus.EmptyLine or ResponseStatus.CommentedLine)
                {
                    _logger.LogTraceIfDebugBuild("Rule line is Empty or Commented: {rule}, reason: {description}",
                        rule, parsedRule.Description!);
                }
                else
                {
                    _logger.LogDebug("failed to parse line: {Rule}, reason: {Description}",
                        rule, parsedRule.Description!);
                }
            });

            // calculate stats ouside parallel foreach
            rulesSuccessfullyParsedCount = parsedRules.Where(x => x.Success).Count();
            // Commented and empty lines come back unsuccessful, so they are excluded here to count
            // only real parse failures.
            rulesFailedParsingCount = parsedRules.Where(x => !x.Success &&
                x.StatusCode != ResponseStatus.CommentedLine &&
                x.StatusCode != ResponseStatus.EmptyLine).Count();
            commentedOrEmptyLinesCount = parsedRules.Where(x => x.StatusCode is ResponseStatus.CommentedLine or ResponseStatus.EmptyLine).Count();
            // This counts SID and revision pairs that occur more than once, not extra lines: three
            // differing lines that all carry SID 1000 rev 2 add 1 here.
            duplicatedRulesInFileCount = parsedRules.Where(x => x.Success).GroupBy(x => new { x.Data.Rule.SignatureId, x.Data.Rule.SignatureRev }).Where(g => g.Count() > 1).Count();

            _logger.LogDebug("finished parsing rules, Successfully Parsed rules: {Count1}, Rules Failed Parsing: {Count2}, Commented/Empty lines: {Count3}, Duplicates rules found: {Count4} .",
                rulesSuccessfullyParsedCount, rulesFailedParsingCount, commentedOrEmptyLinesCount, duplicatedRulesInFileCount);

            // remove dupliacted SID + Rev in slip
            List<(IDSRule Rule, ICollection<RuleAttribute> RuleAttributes, StatefulRule StatefulRule)> successfullyParsedRules =
                [.. parsedRules.Where(x => x.Success).GroupBy(x => new { x.Data.Rule.SignatureId, x.Data.Rule.SignatureRev }).Select(g => g.Last().Data)];

            // Insert rules into database (in batches of 1000).
            _logger.LogDebug("started adding parsed rules into database");

            // The de-duplicated list keeps the last entry the bag yields for each SID and
            // revision, and ConcurrentBag promises no order, so which differing line survives does
            // not follow file order. Only the rule and its attributes go to the database, and the
            // StatefulRule part is dropped. Chunk yields arrays of up to 1000, so 2500 rules give
            // 1000, 1000 and 500.
            IEnumerable<(IDSRule Rule, ICollection<RuleAttribute> RuleAttributes)[]> batches =
                successfullyParsedRules.Select(x => (x.Rule, x.RuleAttributes)).Chunk(1000);

            // currentBatchNumber only numbers the log lines; batches is a lazy sequence, so
            // batches.Count() in the log runs the chunking again on each pass.
            int currentBatchNumber = 1;
            foreach ((IDSRule Rule, ICollection<RuleAttribute> RuleAttributes)[] i in batches)
            {
                _logger.LogDebug("adding {Count} rules from batch {CurrentBatchNumber}/{TotalNumberOfBatches} to database...",
                    i.Count(), currentBatchNumber, batches.Count());

                // Batches are written one after another, each awaited before the next starts, and
                // the totals build up across them.
                ServiceResponse<ICollection<(IDSRule Rule, ResponseStatus Status, string Details)>> dbResponse =
                    await AddOrUpdateIdsRuleInDbAsync(i, statusForNewRule, statusForNewRuleRev, statusForCurrentRuleRev,
                    importOldRuleRev, sourceName, whereToDeploy, clusters, changedBy);

                // Only the three added statuses count as added and only RuleSkipped counts as
                // skipped; any other status a rule receives goes into neither total.
                rulesAddedCount += dbResponse.Data.Where(x => x.Status is ResponseStatus.RuleAdded or ResponseStatus.NewRuleRevAdded or ResponseStatus.OldRuleRevAdded).Count();
                rulesSkippedCount += dbResponse.Data.Where(x => x.Status is ResponseStatus.RuleSkipped).Count();

                currentBatchNumber++;
            }

            _logger.LogDebug("Finished adding parsed rules into database, total number of lines: {TotalNumberOfLinesCount}, Commented or empty lines: {CommentedOrEmptyLinesCount}, Successfully parsed rules: {SuccessfullyParsedRulesCount}, Rules failed parsing: {RulesFailedParsingCount}, Rules added: {RulesAddedCount}, Rules skipped: {RulesSkippedCount}, Duplicated rules in file: {DuplicatedRulesInFileCount}",
                totalNumberOfLinesCount, commentedOrEmptyLinesCount, successfullyParsedRules.Count, rulesFailedParsingCount, rulesAddedCount,
                rulesSkippedCount, duplicatedRulesInFileCount);

            _logger.LogDebug("Exiting ImportRulesFromFileAsync successfully");

            // SuccessfullyParsedRules reports the count after SID and revision de-duplication, not
            // the earlier count of successful parses.
            return new ServiceResponse<ImportRulesFromFileOutputDto>(
                success: true,
                statusCode: ResponseStatus.Ok,
                data: new ImportRulesFromFileOutputDto()
                {
                    TotalNumberOfLines = totalNumberOfLinesCount,
                    CommentedOrEmptyLines = commentedOrEmptyLinesCount,
                    SuccessfullyParsedRules = successfullyParsedRules.Count,
                    RulesFailedParsing = rulesFailedParsingCount,
                    RulesAdded = rulesAddedCount,
                    RulesSkipped = rulesSkippedCount,
                    DuplicatedRulesInFile = duplicatedRulesInFileCount
                });
        }
        catch (Exception e)
        {
            // e.Message goes to the error log and the full exception text only to the debug log,
            // while the caller receives just a generic message.
            _logger.LogError("Error in ImportRulesFromFileAsync: {Msg}", e.Message);
            _logger.LogDebug("{Msg}", e.ToString());

            return new ServiceResponse<ImportRulesFromFileOutputDto>(false, ResponseStatus.BackendError,
                "Unexpected error encountered while Importing rules from file.");
        }
    }
}
