/*
 * Reads rule lines from uploaded files, expands compressed uploads into their text-like entries,
 * and collects every line, file by file in upload order. Exact duplicate lines are dropped, and each
 * remaining line is parsed through _resourceManager's CPU-limited executor. The parse results are
 * tallied, reduced to one rule per signature id and revision, and written through
 * AddOrUpdateIdsRuleInDbAsync in chunks of 1000. A failed chunk does not stop later chunks, but it
 * turns the whole result into a failure. Any exception yields a generic backend error.
 */
using System.Collections.Concurrent;
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using Microsoft.EntityFrameworkCore;

namespace BrameRix.Services.IDSRuleService;

public partial class IDSRuleService : IIDSRuleService
{
    /// <summary>
    /// The status, source and deployment arguments are passed unchanged to
    /// AddOrUpdateIdsRuleInDbAsync for every batch. With no files, or only empty ones, nothing is
    /// parsed, no batch runs, and a success with all counts at zero comes back.
    /// </summary>
    public async Task<ServiceResponse<ImportRulesFromFileOutputDto>> ImportRulesFromFileAsync(
        ICollection<IFormFile> files,
        string? statusForNewRule, string? statusForNewRuleRev, string? statusForCurrentRuleRev, bool importOldRuleRev,
        string? sourceName,
        DeploymentMode deploymentMode, IdsRuleDeploymentTemplate? deploymentTemplate, string? changedBy)
    {
        try
        {
            _logger.LogDebug("Running ImportRulesFromFileAsync with {Count} input files.", files.Count);
            _logger.LogDebug("iterating over input files in parallel.");
            // Files are read concurrently, each into its own slot, and joined in upload order
            // afterwards, so every line keeps its place.
            List<string?>[] fileRules = new List<string?>[files.Count];
            // loop over the files (parallel by using foreach async)
            await Parallel.ForEachAsync(files.Select((file, index) => (file, index)), async (entry, ct) =>
            {
                var (file, index) = entry;
                List<string?> fileLines = fileRules[index] = [];
                _logger.LogDebug("working on File: {Name}", file.FileName);
                // check if the file is a compressed file,
                string[] compressedFileExtensions = [".zip", ".tar", ".tar.gz", ".tgz"];
                // extract only files with the following extensions 
                string[] extentionsToExtract = [".txt", ".text", ".rule", ".rules"];
                // Detection goes by the file-name suffix only, compared case-insensitively, so a
                // name ending in .ZIP is also extracted. Any upload that does not match is
                // read line by line as rules, whatever its extension.
                if (Array.Exists(compressedFileExtensions, element => file.FileName.EndsWith(element, StringComparison.OrdinalIgnoreCase)))
                {
                    await using MemoryStream fileStream = new();
                    await file.CopyToAsync(fileStream);
                    // CopyToAsync leaves the position at the end of the stream; without this
                    // rewind the extractor would read an empty stream.
                    fileStream.Position = 0;
                    ( List<(string fileName, MemoryStream Stream)> extractedFiles, List<string> ignoredFiles) =
                        await Utils.ExtractFilesFromCompressedFileAsync(file.FileName, fileStream,
                            extentionsToExtract);

                    _logger.LogDebug(
                        "Extracted {ExtractedCount} files from compressed file {Name} and Ignored {IgnoredCount}",
                        extractedFiles.Count, file.FileName, ignoredFiles.Count);
                    _logger.LogDebug(
                        "Input file: {Name} extracted files: {ExtractedFiles}, Ignored Files: {IgnoredFiles}",
                        file.FileName, string.Join(",", extractedFiles.Select(x => x.fileName)),
                        string.Join(",", ignoredFiles));


                    // foreach file extracted, parse rules line by line
                    foreach ((string fileName, MemoryStream stream) in extractedFiles)
                    {
                        _logger.LogDebug("reading the content of the extracted file: {Name}", fileName);
                        using StreamReader reader = new(stream);
                        // Peek returns -1 at end of stream, so this loop reads every line. Each
                        // line is trimmed, so a whitespace-only line reaches the parser as an
                        // empty string.
                        while (reader.Peek() >= 0)
                            fileLines.Add((await reader.ReadLineAsync())?.Trim());
                    }
                }
                else
                {
                    using StreamReader reader = new(file.OpenReadStream());

                    // This is the same loop as for extracted entries; disposing the reader also
                    // closes the upload's read stream.
                    while (reader.Peek() >= 0)
                        fileLines.Add((await reader.ReadLineAsync())?.Trim());
                }
            });
            List<string?> rules = fileRules.SelectMany(x => x).ToList();
            // remove duplicated rules while importing
            List<string> rulesWithoutDuplications = rules.Distinct().ToList();
            // Counts every line read, exact repeats included, while only the distinct lines are
            // parsed. For example, a line present in two files adds 2 here but is parsed once.
            long totalNumberOfLinesCount = rules.Count;
            long commentedOrEmptyLinesCount = 0;
            long countRulesSuccessfullyParsed = 0;
            long rulesFailedParsingCount = 0;
            long rulesAddedCount = 0;
            long rulesSkippedCount = 0;
            long duplicatedRulesInFileCount = 0;

            // task list to parse Ids rules
            IEnumerable<Task<ServiceResponse<(IDSRule idsRule, ICollection<RuleAttribute> ruleAttributes,
                    Amazon.NetworkFirewall.Model.StatefulRule sfRule)>
                >> getParseRuleTaskList =
                    rulesWithoutDuplications.Select(async rule =>
                    {
                        // wrap each parse in the resource manager's CPU semaphore
                        ServiceResponse<(IDSRule, ICollection<RuleAttribute>, Amazon.NetworkFirewall.Model.StatefulRule
                            sfRule)> parseIdsRuleResult = await _resourceManager.ExecuteWithCpuSemaphoreAsync(async () =>
                        {
                            // The result is returned whatever its outcome, so the tallies below
                            // see one result per distinct line.
                            ServiceResponse<(IDSRule, ICollection<RuleAttribute>, Amazon.NetworkFirewall.Model.StatefulRule sfRule)> result
                                = ParseIDSRule(rule, false);
                            switch (result.Success)
                            {
                                // Only real parse failures are logged; empty and commented lines
                                // are left out of the log.
                                case false when result.StatusCode != ResponseStatus.EmptyLine &&
                                                result.StatusCode != ResponseStatus.CommentedLine:
                                    _logger.LogDebug("failed to parse line: {Rule}, reason: {Description}", rule,
                                        result.ErrorSummary);
                                    break;
                            }

                            return result;
                        }, $"ParseRule-{rule.GetHashCode()}");
                        return parseIdsRuleResult;
                    });
            // Select is lazy, so no parse starts until WhenAll enumerates it. WhenAll then starts
            // one task per distinct line and returns the results in the order of
            // rulesWithoutDuplications.
            ServiceResponse<(IDSRule, ICollection<RuleAttribute>, Amazon.NetworkFirewall.Model.StatefulRule sfRule)>[]
                parseRuleTaskResult = await Task.WhenAll(getParseRuleTaskList);
            // finished the parse attempt, parse result:
            ServiceResponse<(IDSRule, ICollection<RuleAttribute>, Amazon.NetworkFirewall.Model.StatefulRule sfRule
                    )>[]
                successfullyParsedRulesList = parseRuleTaskResult;
            countRulesSuccessfullyParsed = successfullyParsedRulesList.Count(x => x.Success);
            // Failures marked as commented or empty lines are counted in
            // commentedOrEmptyLinesCount, not here.
            rulesFailedParsingCount = successfullyParsedRulesList
                .Where(x => !x.Success && x.StatusCode != ResponseStatus.CommentedLine &&
                            x.StatusCode != ResponseStatus.EmptyLine).Count();
            commentedOrEmptyLinesCount = successfullyParsedRulesList.Count(x =>
                x.StatusCode == ResponseStatus.CommentedLine || x.StatusCode == ResponseStatus.EmptyLine);
            // Counts groups, not extra copies. Exact repeats were already removed, so a group here
            // means differing lines that share a signature id and revision; three such lines for
            // one id and revision add 1.
            duplicatedRulesInFileCount = successfullyParsedRulesList.Where(x => x.Success).GroupBy(x =>
                    new
                    {
                        // two rules are considered duplicated if they have the same SigId and SigRev
                        x.Data.Item1.SignatureId,
                        x.Data.Item1.SignatureRev,
                    }).Where(g => g.Count() > 1)
                .Count();
            _logger.LogDebug(
                "finished parsing rules, Successfully Parsed rules: {Count1}, Rules Failed Parsing: {Count2}, Commented/Empty lines: {Count3}, Duplicates rules found: {Count4} .",
                countRulesSuccessfullyParsed, rulesFailedParsingCount, commentedOrEmptyLinesCount,
                duplicatedRulesInFileCount);

            // One rule is kept per signature id and revision. Last() takes the final member of
            // each group in the order of the results array, which follows the line order of the
            // files, so the last line wins.
            _logger.LogDebug("started adding parsed rules into database");
            // filter failed parsed rules, mutliple rules that has the same SigId and SigRef, and returns tuple of IDsRule and the RulesAttributes
            var successfullyParsedRules = successfullyParsedRulesList
                .Where(x => x.Success).GroupBy(x => new
                {
                    x.Data.Item1.SignatureId,
                    x.Data.Item1.SignatureRev,
                })
                .Select(g => g.Last().Data)
                .ToList();
            // split the list of successfully parsed rules into batches of 1000
            IEnumerable<(IDSRule idsRule, ICollection<RuleAttribute> ruleAttributes)[]>
                successfullyParsedRulesBatches =
                    successfullyParsedRules.Select(x => (x.Item1, x.Item2)).Chunk(1000);
            // track how many batches were inserted
            int totalNumberOfBatches = successfullyParsedRulesBatches.Count();
            // Chunk is lazy, so the Count() above and the foreach below each rebuild the chunks
            // from the list. For example, 2500 rules give 3 batches of 1000, 1000 and 500, and no
            // rules give zero batches, so the loop is skipped.
            int currentBatchNumber = 1;
            long failedBatchesCount = 0; // instead of adding all successfull parsed rules in one shot, we add every batch individually,
            // and if adding a batch fails, log it, increment failedBatchesCount and coninue importing the remaining batches instead of terminating the process
            ResponseStatus lastFailedBatchStatusCode = ResponseStatus.Ok;
            string? lastFailedBatchErrorSummary = null;
            foreach ((IDSRule idsRule, ICollection<RuleAttribute> ruleAttributes)[] batch in
                     successfullyParsedRulesBatches)
            {
                _logger.LogDebug("adding {Count} rules from batch {CurrentBatchNumber}/{TotalNumberOfBatches} to database...", batch.Count(), currentBatchNumber, totalNumberOfBatches);
                // import this batch
                ServiceResponse<ICollection<(IDSRule idsRule, ResponseStatus responseStatus, string? comments)>>
                    importResult = await AddOrUpdateIdsRuleInDbAsync(batch, statusForNewRule,
                        statusForNewRuleRev, statusForCurrentRuleRev,
                        importOldRuleRev,
                        sourceName,
                        deploymentMode, deploymentTemplate, changedBy);
                // A failed batch adds nothing to the added or skipped counts. Only its status and
                // summary are kept, so a later failure overwrites an earlier one.
                if (!importResult.Success)
                {
                    // this batch failed, do not terminate entire import, log and continue to next batch
                    failedBatchesCount++;
                    lastFailedBatchStatusCode = importResult.StatusCode;
                    lastFailedBatchErrorSummary = importResult.ErrorSummary;
                    _logger.LogWarning("Batch {CurrentBatchNumber}/{TotalNumberOfBatches} of the rules import from source ({Source}) failed, continuing with the remaining batches, {Description}", currentBatchNumber, totalNumberOfBatches, sourceName, importResult.ErrorSummary); 
                    // Incremented here too, because continue skips the increment at the end of the
                    // loop body.
                    currentBatchNumber++;
                    continue;
                }
                // Added covers new rules as well as new and old revisions. Any other per-rule
                // status is counted neither as added nor as skipped.
                rulesAddedCount +=
                    importResult.Data.Count(x => x.responseStatus is ResponseStatus.RuleAdded
                                                 or ResponseStatus.NewRuleRevAdded
                                                 or ResponseStatus.OldRuleRevAdded);
                rulesSkippedCount += importResult.Data.Count(x => x.responseStatus is ResponseStatus.RuleSkipped);
                currentBatchNumber++;
            }

            if (failedBatchesCount > 0)
            {
                _logger.LogWarning("Finished rules import from source ({Source}) with failures: {FailedBatchesCount} of {TotalNumberOfBatches} batches failed, Rules added: {RulesAddedCount}, Rules skipped: {RulesSkippedCount}",
                    sourceName, failedBatchesCount, totalNumberOfBatches, rulesAddedCount, rulesSkippedCount);
                // Any failed batch makes the whole import fail with the last failure's status. The
                // counts gathered so far appear only in the warning above, not in the response.
                return new ServiceResponse<ImportRulesFromFileOutputDto>(false, lastFailedBatchStatusCode,
                    $"Failed to import {failedBatchesCount} of {totalNumberOfBatches} rule batches, last error: {lastFailedBatchErrorSummary}");
            }
            _logger.LogDebug(
                "Finished adding parsed rules into database, total number of lines: {TotalNumberOfLinesCount}, Commented or empty lines: {CommentedOrEmptyLinesCount}, Successfully parsed rules: {SuccessfullyParsedRulesCount}, Rules failed parsing: {RulesFailedParsingCount}, Rules added: {RulesAddedCount}, Rules skipped: {RulesSkippedCount}, Duplicated rules in file: {DuplicatedRulesInFileCount}",
                totalNumberOfLinesCount, commentedOrEmptyLinesCount, successfullyParsedRules.Count,
                rulesFailedParsingCount, rulesAddedCount, rulesSkippedCount, duplicatedRulesInFileCount);

            _logger.LogDebug("Exiting ImportRulesFromFileAsync successfully");
            // SuccessfullyParsedRules reports the count after reduction to one rule per signature
            // id and revision, so it can be lower than countRulesSuccessfullyParsed, which is only
            // logged.
            return new ServiceResponse<ImportRulesFromFileOutputDto>(true, ResponseStatus.Ok,
                new ImportRulesFromFileOutputDto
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
            // Reached by exceptions from reading, extraction, parsing or the database calls. The
            // caller gets only a generic BackendError message, while the details go to the log.
            _logger.LogError(e, "Error in ImportRulesFromFileAsync: {Msg}", e.Message);
            _logger.LogDebug(e.ToString());
            return new ServiceResponse<ImportRulesFromFileOutputDto>(false, ResponseStatus.BackendError,
                "Unexpected error encountered while Importing rules from file.");
        }
    }
   
}
