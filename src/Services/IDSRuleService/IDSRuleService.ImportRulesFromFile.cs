using System.Collections.Concurrent;
using System.IO.Compression;
using BrameRix.Dtos.IDSRuleDtos;
using BrameRix.Helpers;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Infrastructure.Extensions;
using BrameRix.Models;
using Microsoft.AspNetCore.Http;

namespace BrameRix.Services.IDSRuleService;

public partial class IDSRuleService
{
    /// <summary>
    /// Imports rules from uploaded IDS rule files, including handling compressed archives.
    /// For each file:
    /// - Determines if the file is a known compressed format (zip, tar, tar.gz, tgz).
    /// - If compressed, extracts and reads the contained rule files.
    /// - If not compressed, assumes the file content itself is a list of rules.
    /// Duplicated rules (by SignatureId and SignatureRev) are counted separately and only the last one of each is kept.
    /// Rules are then parsed and added to the database.
    /// </summary>
    /// <param name="files">A collection of form files uploaded by the client.</param>
    /// <param name="statusForNewRule">Status to be assigned for Rules which are not already in the database.</param>
    /// <param name="statusForNewRuleRev">Status to be assigned for the Rules which their Pk is already in the database but their rules content or group is different. (default status is null)</param>
    /// <param name="statusForCurrentRuleRev">Status to be assigned for the Rules which their Pk and content are already in the database.</param>
    /// <param name="importOldRuleRev">When adding a rule which already is in the database with a different rev, old rev of the existing rule needs to be added to the database or not.</param>
    /// <param name="sourceName">Name of the source for the input file(s).</param>
    /// <param name="deploymentMode">Indicates how IDS rules were inputted for the organization. (Manual, Controlled, Automatic)</param>
    /// <param name="deploymentTemplate">if IDS rule is managed by a template (feed or manual) the operator can keep track of it. (Not Related, Feed Template, Manual Template)</param>
    /// <returns>The result of the import operation, containing counters of successful and failed rule imports.</returns>
    public async Task<ServiceResponse<ImportRulesFromFileOutputDto>> ImportRulesFromFileAsync(ICollection<IFormFile> files,
        string statusForNewRule, string statusForNewRuleRev, string statusForCurrentRuleRev, bool importOldRuleRev, string sourceName, DeploymentMode deploymentMode, 
        IdsRuleDeploymentTemplate deploymentTemplate, string? changedBy)
    {
        try
        {
            _logger.LogDebug("Running ImportRulesFromFileAsync with {Count} input files.", files.Count);
            _logger.LogDebug("iterating over input files in parallel.");
            List<string?>[] fileRules = new List<string?>[files.Count];

            await Parallel.ForEachAsync(files.Select((file, index) => (file, index)), async (entry , ct) =>
            {
                var (file, index) = entry;
                List<string?> fileLines = fileRules[index] = [];
                _logger.LogDebug("working on File: {Name}", file.FileName);
                string[] tarFileExtensions = [".zip", ".tar", ".tar.gz", ".tgz"];
                string[] extentionsToExtract = [".txt", ".text", ".rule", ".rules"];

                if (Array.Exists(tarFileExtensions, element => file.FileName.EndsWith(element, StringComparison.OrdinalIgnoreCase)))
                {
                    await using MemoryStream fileStream = new();
                    await file.CopyToAsync(fileStream);
                    fileStream.Position = 0;

                    var (extractedFiles, ignoredFiles) = await Utils.ExtractFilesFromCompressedFileAsync(file.FileName, fileStream, extentionsToExtract);

                    _logger.LogDebug("Extracted {ExtractedCount} files from compressed file {Name} and Ignored {IgnoredCount}", extractedFiles.Count, file.FileName, ignoredFiles.Count);
                    _logger.LogDebug("Input file: {Name} extracted files: {ExtractedFiles}, Ignored Files: {IgnoredFiles}", file.FileName, string.Join(",", extractedFiles.Select(x => x.Item1)), string.Join(",", ignoredFiles));

                    foreach (var (fileName, fileContentStream) in extractedFiles)
                    {
                        _logger.LogDebug("reading the content of the extracted file: {Name}", fileName);
                        using StreamReader reader = new(fileContentStream);
                        while (reader.Peek() >= 0)
                            fileLines.Add((await reader.ReadLineAsync())?.Trim());
                    }
                }
                else
                {
                    using StreamReader reader = new(file.OpenReadStream());
                    while (reader.Peek() >= 0)
                        fileLines.Add((await reader.ReadLineAsync())?.Trim());
                }
            });

            List<string?> rules = fileRules.SelectMany(x => x).ToList();

            //Removing duplicated rules, we can determine PK from file content.
            List<string?> uniqueRules = rules.Distinct().ToList();
            long totalNumberOfLinesCount = rules.Count;
            long commentedOrEmptyLinesCount = 0;
            long successfullyParsedRulesCount = 0;
            long rulesFailedParsingCount = 0;
            long rulesAddedCount = 0;
            long rulesSkippedCount = 0;
            long duplicatedRulesInFileCount = 0;

            _logger.LogTraceIfDebugBuild("Parsing {Count} unique rules with Global ResourceManager CPU semaphore control", uniqueRules.Count);

            // Parse each rule under the global CPU semaphore control
            var parsingTasks = uniqueRules.Select(async rule =>
            {
                var parsedRuleResult = await _resourceManager.ExecuteWithCpuSemaphoreAsync(async () =>
                {
                    var result = ParseIDSRule(rule, false);
                    
                    // Log results
                    if (result.Success)
                    {
                        _logger.LogTraceIfDebugBuild("rule parsed successfully SID: {sid}, Msg: {msg}", result.Data.Item1?.SignatureId, result.Data.Item1?.SignatureMessage);
                    }
                    else if (result.StatusCode == ResponseStatus.EmptyLine || result.StatusCode == ResponseStatus.CommentedLine)
                    {
                        _logger.LogTraceIfDebugBuild("Rule line is Empty or Commented: {rule}, reason: {description}", rule, result.Description);
                    }
                    else
                    {
                        _logger.LogDebug("failed to parse line: {Rule}, reason: {Description}", rule, result.Description);
                    }

                    return result;
                }, $"ParseRule-{rule.GetHashCode()}");

                return parsedRuleResult;
            });

            var parsedRules = await Task.WhenAll(parsingTasks);

            // Count results
            successfullyParsedRulesCount = parsedRules.Count(x => x.Success);
            rulesFailedParsingCount = parsedRules.Where(x => !x.Success).Count(x => x.StatusCode != ResponseStatus.CommentedLine && x.StatusCode != ResponseStatus.EmptyLine);
            commentedOrEmptyLinesCount = parsedRules.Count(x => x.StatusCode == ResponseStatus.CommentedLine || x.StatusCode == ResponseStatus.EmptyLine);

            // Count duplicates
            var duplicatedRulesInFile = parsedRules.Where(x => x.Success)
                .GroupBy(x => new
                {
                    x.Data.Item1.SignatureId,
                    x.Data.Item1.SignatureRev
                });
            duplicatedRulesInFileCount = duplicatedRulesInFile.Count(g => g.Count() > 1);

            _logger.LogDebug("finished parsing rules, Successfully Parsed rules: {Count1}, Rules Failed Parsing: {Count2}, Commented/Empty lines: {Count3}, Duplicates rules found: {Count4} .",
                successfullyParsedRulesCount, rulesFailedParsingCount, commentedOrEmptyLinesCount, duplicatedRulesInFileCount);

            _logger.LogDebug("started adding parsed rules into database");
            var successfullyParsedRules = parsedRules.Where(x => x.Success)
                .GroupBy(x => new
                {
                    x.Data.Item1.SignatureId,
                    x.Data.Item1.SignatureRev
                }).Select(g => g.Last().Data).ToList(); //NB: removed duplication based SID and rev: I kept the last one

            var batches = successfullyParsedRules.Select(x => (
                    RuleData: x.Item1,
                    RuleAttributes: x.Item2
                ))
                .Chunk(1000);

            int currentBatchNumber = 1;
            foreach (var batch in batches)
            {
                _logger.LogDebug("adding {Count} rules from batch {CurrentBatchNumber}/{TotalNumberOfBatches} to database...", batch.Count(), currentBatchNumber, batches.Count());

                var resultOfInsertion = await AddOrUpdateIdsRuleInDbAsync(batch, statusForNewRule, statusForNewRuleRev, statusForCurrentRuleRev, importOldRuleRev, sourceName, deploymentMode, deploymentTemplate, changedBy);
                rulesAddedCount += resultOfInsertion.Data.Count(x => x.Item2 is ResponseStatus.RuleAdded or ResponseStatus.NewRuleRevAdded or ResponseStatus.OldRuleRevAdded);
                rulesSkippedCount += resultOfInsertion.Data.Count(x => x.Item2 is ResponseStatus.RuleSkipped);
                
                currentBatchNumber++;
            }

            _logger.LogDebug("Finished adding parsed rules into database, total number of lines: {TotalNumberOfLinesCount}, Commented or empty lines: {CommentedOrEmptyLinesCount}, Successfully parsed rules: {SuccessfullyParsedRulesCount}, Rules failed parsing: {RulesFailedParsingCount}, Rules added: {RulesAddedCount}, Rules skipped: {RulesSkippedCount}, Duplicated rules in file: {DuplicatedRulesInFileCount}"
                , totalNumberOfLinesCount, commentedOrEmptyLinesCount, successfullyParsedRules.Count, rulesFailedParsingCount, rulesAddedCount, rulesSkippedCount, duplicatedRulesInFileCount);

            _logger.LogDebug("Exiting ImportRulesFromFileAsync successfully");
            return new ServiceResponse<ImportRulesFromFileOutputDto>(true, ResponseStatus.Ok, new ImportRulesFromFileOutputDto
            {
                TotalNumberOfLines = totalNumberOfLinesCount,
                CommentedOrEmptyLines = commentedOrEmptyLinesCount,
                SuccessfullyParsedRules = successfullyParsedRules.Count,
                RulesFailedParsing = rulesFailedParsingCount,
                RulesAdded = rulesAddedCount,
                RulesSkipped = rulesSkippedCount,
                DuplicatedRulesInFile = duplicatedRulesInFileCount,
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in ImportRulesFromFileAsync: {Msg}", ex.Message);
            _logger.LogDebug(ex.ToString());
            return new ServiceResponse<ImportRulesFromFileOutputDto>(false, ResponseStatus.BackendError, "Unexpected error encountered while Importing rules from file.");
        }
    }
}
