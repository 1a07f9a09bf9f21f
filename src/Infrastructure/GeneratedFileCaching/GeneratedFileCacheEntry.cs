/*
 * Immutable description of one published payload: its file path, size, creation time, item count
 * and warnings. The writer builds it at commit and the cache hands it back on later hits.
 */
namespace BrameRix.Infrastructure.GeneratedFileCaching;

/// <summary>
/// Metadata for a cached payload that lives on disk.
/// </summary>
public sealed class GeneratedFileCacheEntry
{
  /// <summary>
  /// Supplied by the caller at commit and not by the cache, so it is the value that freshness
  /// predicates compare.
  /// </summary>
  public required DateTime CreatedAt { get; init; }

  /// <summary>Absolute path of the payload file; the temp file being written is never registered here.</summary>
  public required string FilePath { get; init; }

  /// <summary>
  /// Taken from the temp stream's length at commit time.
  /// </summary>
  public required long PayloadBytes { get; init; }

  /// <summary>Number of items in the payload, as reported by its generator.</summary>
  public long CachedItemsCount { get; init; }

  /// <summary>
  /// Defaults to an empty list, so callers never see null.
  /// </summary>
  public IReadOnlyList<string> Warnings { get; init; } = [];
}
