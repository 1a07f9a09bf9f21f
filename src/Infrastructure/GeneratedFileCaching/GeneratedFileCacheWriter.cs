/*
 * Writes one payload into a .tmp file that only this writer can open, then on commit records its
 * size and metadata and hands the file to the cache for renaming and registration. If the writer
 * is disposed without a commit, the temp file is closed and deleted. Commit and dispose are meant
 * to be the last calls, and Stream must not be used after either one.
 */
namespace BrameRix.Infrastructure.GeneratedFileCaching;

/// <summary>
/// A not-yet-published cached payload file, obtained from IGeneratedFileCache.BeginWrite. Generation streams into Stream (a unique .tmp
/// file); CommitAsync then moves it to its final name under the cache directory so no reader ever observes a partial file.
/// Disposing without committing (failed generation) removes the leftover temp file.
/// </summary>
public sealed class GeneratedFileCacheWriter : IAsyncDisposable
{
  private readonly GeneratedFileCache _cache;
  private readonly string _key;
  private readonly string _tempPath;
  private readonly string _finalPath;
  private bool _committed;

  internal GeneratedFileCacheWriter(GeneratedFileCache cache, string key, string tempPath, string finalPath)
  {
    _cache = cache;
    _key = key;
    _tempPath = tempPath;
    _finalPath = finalPath;
    // FileMode.Create truncates any existing file at the temp path, and FileShare.None keeps every
    // other open out while writing.
    Stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None,
      GeneratedFileCache.FileBufferSize, FileOptions.SequentialScan | FileOptions.Asynchronous);
  }

  public Stream Stream { get; }

  public async Task<GeneratedFileCacheEntry> CommitAsync(DateTime createdAt, long cachedItemsCount = 0,
    IReadOnlyList<string>? warnings = null)
  {
    // Length is read before disposal because a disposed FileStream throws on Length; disposal also
    // flushes the buffered bytes before Publish moves the file.
    var payloadBytes = Stream.Length;
    await Stream.DisposeAsync();
    // Set before Publish runs, so a later DisposeAsync never touches the temp path once a commit
    // has started.
    _committed = true;
    var entry = new GeneratedFileCacheEntry
    {
      CreatedAt = createdAt,
      FilePath = _finalPath,
      PayloadBytes = payloadBytes,
      CachedItemsCount = cachedItemsCount,
      Warnings = warnings ?? []
    };
    return _cache.Publish(_key, _tempPath, entry);
  }

  /// <summary>
  /// Closes the temp stream and deletes the temp file unless the payload was committed.
  /// </summary>
  public async ValueTask DisposeAsync()
  {
    if (_committed) return;

    await Stream.DisposeAsync();
    // The stream is closed first because the temp file was opened with no sharing.
    File.Delete(_tempPath);
  }
}
