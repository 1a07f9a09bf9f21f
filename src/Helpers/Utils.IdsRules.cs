/*
 * Helpers for IDS rules: the readable text of a rule status, the comparison and text form of a
 * rule's attribute list for the change history, and the extraction of rule files from an uploaded
 * zip, tar, tar.gz or tgz archive.
 */
using System.Formats.Tar;
using System.IO.Compression;
using BrameRix.Models;

namespace BrameRix.Helpers;

public static partial class Utils
{
    /// <summary>
    /// The status as the text the API and the change history use: Enabled, Disabled, Expired or
    /// Review.
    /// </summary>
    public static string GetSignatureStatusAsString(this SignatureStatus status) => status switch
    {
        SignatureStatus.Enabled => "Enabled",
        SignatureStatus.Disabled => "Disabled",
        SignatureStatus.Expired => "Expired",
        SignatureStatus.Review => "Review",
        _ => status.ToString()
    };

    /// <summary>
    /// True when both lists hold the same attributes (type, name and value), in any order and
    /// with the same number of repeats.
    /// </summary>
    public static bool RuleAttributeListsEqual(ICollection<RuleAttribute> first, ICollection<RuleAttribute> second)
    {
        if (first.Count != second.Count)
            return false;
        var counts = new Dictionary<(RuleAttributeType, string?, string?), int>();
        foreach (var a in first)
            counts[(a.Type, a.Name, a.Value)] = counts.GetValueOrDefault((a.Type, a.Name, a.Value)) + 1;
        foreach (var a in second)
        {
            var key = (a.Type, a.Name, a.Value);
            if (!counts.TryGetValue(key, out var n) || n == 0)
                return false;
            counts[key] = n - 1;
        }
        return true;
    }

    /// <summary>
    /// The attributes as "name:value" items joined by ", ", in list order; empty for no attributes.
    /// </summary>
    public static string GetRuleAttributesAsString(ICollection<RuleAttribute> attributes) =>
        string.Join(", ", attributes.Select(a => $"{a.Name}:{a.Value}"));

    /// <summary>
    /// Reads a .zip, .tar, .tar.gz or .tgz archive (chosen by fileName) and returns the contents of
    /// its regular files whose names end with one of extensionsToExtract, each in its own stream
    /// positioned at the start, together with the names of the files left out.
    /// </summary>
    public static async Task<(List<(string Name, MemoryStream FileStream)> ExtractedFiles, List<string> IgnoredFiles)>
        ExtractFilesFromCompressedFileAsync(string fileName, Stream compressedFile, string[] extensionsToExtract)
    {
        List<(string, MemoryStream)> extracted = [];
        List<string> ignored = [];
        bool Wanted(string name) => extensionsToExtract.Any(ext => name.EndsWith(ext, StringComparison.OrdinalIgnoreCase));

        if (fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            using var zip = new ZipArchive(compressedFile, ZipArchiveMode.Read, leaveOpen: true);
            foreach (var entry in zip.Entries)
            {
                // Directory entries have an empty Name.
                if (string.IsNullOrEmpty(entry.Name))
                    continue;
                if (!Wanted(entry.FullName))
                {
                    ignored.Add(entry.FullName);
                    continue;
                }
                var content = new MemoryStream();
                await using (var entryStream = entry.Open())
                    await entryStream.CopyToAsync(content);
                content.Position = 0;
                extracted.Add((entry.FullName, content));
            }
            return (extracted, ignored);
        }

        bool gzipped = fileName.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase)
                       || fileName.EndsWith(".tgz", StringComparison.OrdinalIgnoreCase);
        if (!gzipped && !fileName.EndsWith(".tar", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException($"Unsupported compressed file type: {fileName}");

        Stream tarStream = gzipped ? new GZipStream(compressedFile, CompressionMode.Decompress, leaveOpen: true) : compressedFile;
        try
        {
            using var reader = new TarReader(tarStream, leaveOpen: true);
            while (await reader.GetNextEntryAsync() is { } entry)
            {
                if (entry.EntryType is not (TarEntryType.RegularFile or TarEntryType.V7RegularFile))
                    continue;
                if (!Wanted(entry.Name) || entry.DataStream is null)
                {
                    ignored.Add(entry.Name);
                    continue;
                }
                var content = new MemoryStream();
                await entry.DataStream.CopyToAsync(content);
                content.Position = 0;
                extracted.Add((entry.Name, content));
            }
        }
        finally
        {
            if (gzipped)
                await tarStream.DisposeAsync();
        }
        return (extracted, ignored);
    }
}
