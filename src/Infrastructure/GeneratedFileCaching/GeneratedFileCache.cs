/*
 * Keeps generated download payloads as files on disk, each one found through a small entry held in
 * an in-process memory cache. A caller first tries TryOpenFresh. On a miss it takes the per-key
 * lease from AcquireGenerationLeaseAsync, gets a writer from BeginWrite and streams into it.
 * Committing that writer calls Publish, which renames the temp file and registers the entry with
 * an absolute lifetime. Eviction, expiry or Remove deletes the payload file. The memory cache, the
 * per-key semaphores and the cache directory are the shared state. The constructor creates, wipes
 * and probes that directory before any of this runs.
 */
using System.Collections.Concurrent;
using System.Globalization;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using BrameRix.Helpers;

namespace BrameRix.Infrastructure.GeneratedFileCaching;

/// <summary>
/// On-disk cache for generated download payloads. The in-process memory cache only holds the small GeneratedFileCacheEntry handles,
/// while the payload bytes live in files that are streamed out rather than buffered. Wipes itself at startup: the cache holds
/// regenerable bytes, so leftovers from a previous run are discarded.
/// </summary>
public sealed class GeneratedFileCache : IGeneratedFileCache, IDisposable
{
  /// <summary>
  /// Buffer size for every stream of a generated payload (64 KiB). Internal and visible to tests.
  /// </summary>
  internal const int FileBufferSize = 65536;
  /// <summary>
  /// File-name prefix that startup reserves for its writable probe.
  /// </summary>
  internal const string WritableProbePrefix = ".writable-probe-";
  private readonly string _cacheDirectory;
  /// <summary>
  /// The lifetime is applied as an absolute expiration, so an entry expires this long after it is
  /// published no matter how often it is read.
  /// </summary>
  private readonly TimeSpan _timeToLive;
  private readonly ILogger<GeneratedFileCache> _logger;
  
  // Every payload is regenerable, so nothing here is holding state that cannot be rebuilt: hence no size limit.
  private readonly MemoryCache _entries = new(new MemoryCacheOptions());
 
  // Single-flight generation locks, one per key: the first miss for a key generates, concurrent misses wait on the semaphore and
  // then pick up the payload from the cache. Locks are never removed, which avoids the race that removing a lock at expiration would create.
  private readonly ConcurrentDictionary<string, SemaphoreSlim> _generationLocks = new();

  /// <summary>
  /// The steps run in order: create the directory, wipe it, then probe it. A failure to create or
  /// to write throws and stops startup, while a file that cannot be wiped is only logged.
  /// </summary>
  public GeneratedFileCache(IOptions<AppConfig> appConfig, ILogger<GeneratedFileCache> logger)
  {
    _logger = logger;
    _cacheDirectory = appConfig.Value.AdvancedSettings.GeneratedFileCachePath;
    _timeToLive = TimeSpan.FromMinutes(appConfig.Value.AdvancedSettings.GeneratedPayloadCacheLifetimeMinutes);
    try
    {
      Directory.CreateDirectory(_cacheDirectory);
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
      throw new StartupConfigurationException(
        $"BrameRix could not create its generated-payloads cache directory " +
        $"'{_cacheDirectory}' - {ex.Message} This directory holds the rules, " +
        "indicator and export files that BrameRix generates and serves to managed Suricata hosts, so it cannot start without a usable one. Create it " +
        $"and give it to the service user (sudo mkdir -p '{_cacheDirectory}' && sudo chown bramerix:bramerix '{_cacheDirectory}'), or set " +
        "AdvancedSettings.GeneratedFileCachePath in your configuration file to a directory the service user can write to.", ex);
    }

    // Only top-level files are enumerated, which includes .tmp files and probes left by an earlier
    // run; subdirectories are not touched.
    foreach (var leftover in Directory.EnumerateFiles(_cacheDirectory))
    {
      try
      {
        File.Delete(leftover);
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
      {
        _logger.LogWarning(ex, "Could not delete leftover cache file {File} at startup", leftover);
      }
    }

    // The wipe above does not prove the directory is writable. Create and delete one probe file with the reserved prefix, so a service
    // that cannot use its cache directory refuses to start here rather than on its first request.
    var writableProbePath = Path.Combine(_cacheDirectory, WritableProbePrefix + $"{Environment.ProcessId}-{Guid.NewGuid():N}");
    // The process id and a fresh GUID in the probe name keep two processes starting together from
    // using the same file.
    try
    {
      File.WriteAllBytes(writableProbePath, []);
      File.Delete(writableProbePath);
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
      throw new StartupConfigurationException(
        $"BrameRix cannot write to its generated-payloads cache directory " +
        $"'{_cacheDirectory}' - {ex.Message} The directory exists but the service user cannot write in it, " +
        "which is usually wrong ownership left by a hand-rolled setup or a restored backup, or a read-only mount. This directory holds the rules, indicator and export files " +
        "that BrameRix generates and serves to managed Suricata hosts, so it cannot start without a usable " +
        $"one. Fix its ownership (sudo chown -R bramerix:bramerix '{_cacheDirectory}'), or set " +
        "AdvancedSettings.GeneratedFileCachePath in your configuration file to a directory the service user can write to.", ex);
    }

    _logger.LogInformation("Generated-file cache ready at {Directory}", _cacheDirectory);
  }

  /// <summary>
  /// Opens the cached payload for key if one exists and passes the caller's freshness check. A stale entry, or one whose payload
  /// file is missing, is removed.
  /// </summary>
  public bool TryOpenFresh(string key, Func<GeneratedFileCacheEntry, bool> isFresh,
    [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out Stream? contentStream,
    [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out GeneratedFileCacheEntry? entry)
  {
    contentStream = null;

    // A missing key and a stored null both count as a miss.
    if (!_entries.TryGetValue(key.AsSpan(), out entry) || entry is null) return false;

    var existingCachedEntry = entry;
    // Freshness is decided entirely by the caller's predicate, for example by comparing the
    // entry's CreatedAt. A stale entry is removed along with its file.
    if (!isFresh(entry))
    {
      _logger.LogDebug("Cached payload for {Key} is stale, removing it.", key);
      Remove(key);
      entry = null;
      return false;
    }

    try
    {
      // The file is opened with delete sharing, so a later eviction or Remove can delete it while
      // a response is still streaming it.
      contentStream = OpenSharedRead(existingCachedEntry.FilePath);
      return true;
    }
    catch (FileNotFoundException ex)
    {
      _logger.LogWarning(ex, "Cached payload file for {Key} is missing, removing the entry.", key);
      Remove(key);
      entry = null;
      return false;
    }
  }

  /// <summary>
  /// Acquires the single-flight generation lease for key so concurrent cache misses collapse into a single generation.
  /// Returns null only when maxWait is non-null and elapses before the lease is acquired.
  /// </summary>
  public async Task<IDisposable?> AcquireGenerationLeaseAsync(string key, TimeSpan? maxWait)
  {
    // There is one semaphore per key, created on first use with a count of 1, so only one holder
    // of a key's lease exists at a time.
    var generationLock = _generationLocks.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
    if (maxWait is null)
    {
      await generationLock.WaitAsync();
      return new GenerationLease(generationLock);
    }

    // On timeout WaitAsync returns false, and the caller gets null instead of a lease. For
    // example, a zero maxWait returns null at once if another request is generating that key.
    var entered = await generationLock.WaitAsync(maxWait.Value);
    return entered ? new GenerationLease(generationLock) : null;
  }

  /// <summary>
  /// Opens a unique on-disk writer for key's generated payload; the payload is published to the cache when the writer commits.
  /// </summary>
  public GeneratedFileCacheWriter BeginWrite(string key)
  {
    // Each call gets a new final path from the current timestamp, and the writer streams into that
    // path plus .tmp until it commits.
    var finalPath = NewPayloadPathFor(key);
    return new GeneratedFileCacheWriter(this, key, finalPath + ".tmp", finalPath);
  }

  /// <summary>
  /// Removes key from the memory cache and deletes its payload file.
  /// </summary>
  public void Remove(string key)
  {
    // The entry is read before removal so its file can still be found. Removing it also fires the
    // post-eviction callback on the same path, and File.Delete on a path that no longer exists
    // does not throw.
    _entries.TryGetValue(key.AsSpan(), out GeneratedFileCacheEntry? entry);
    _entries.Remove(key);
    if (entry is not null) TryDeleteContentFile(entry.FilePath);
  }

  internal static Stream OpenSharedRead(string path)
  {
    // Shared read, write and delete access lets many responses stream one payload at once while
    // eviction can still delete it.
    return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete,
      FileBufferSize, FileOptions.SequentialScan | FileOptions.Asynchronous);
  }

  /// <summary>
  /// Builds a unique payload path {key}.{timestamp}.payload with a fixed-width UTC timestamp, so the cache directory sorted lexically
  /// is also chronological.
  /// </summary>
  internal string NewPayloadPathFor(string key)
  {
    // InvariantCulture, so no culture's calendar or numerals can change the sortable timestamp.
    var timestamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff", CultureInfo.InvariantCulture);
    // The key goes into the file name unchanged. For example, key ab12 produces
    // ab12.<timestamp>.payload in the cache directory.
    return Path.Combine(_cacheDirectory, key + "." + timestamp + ".payload");
  }

  /// <summary>
  /// Moves the committed temp file to its final path and caches the entry for the configured lifetime; the payload file is deleted
  /// when the entry is evicted.
  /// </summary>
  internal GeneratedFileCacheEntry Publish(string key, string tempPath, GeneratedFileCacheEntry entry)
  {
    try
    {
      // With overwrite off, an existing file at the final path is never replaced.
      File.Move(tempPath, entry.FilePath, overwrite: false);
    }
    catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
    {
      _logger.LogWarning(ex, "Generated payload for {Key} was not cached: its temp file {TempPath} was removed before it could be published, which a concurrent wipe of {Directory} by another BrameRix process does.", key, tempPath, _cacheDirectory);
      // The entry is returned to the caller without being registered, so later lookups for this
      // key miss.
      return entry;
    }
    // The callback runs for every eviction reason, including replacement. So when Set stores a
    // newer entry under the same key, the older payload file is deleted.
    var options = new MemoryCacheEntryOptions()
      .SetAbsoluteExpiration(_timeToLive)
      .RegisterPostEvictionCallback((_, value, reason, _) =>
      {
        if (value is GeneratedFileCacheEntry evictedEntry) TryDeleteContentFile(evictedEntry.FilePath);
      });
    _entries.Set(key, entry, options);
    _logger.LogDebug("Published cached payload for {Key}: {Bytes} bytes at {Path}",
      key, entry.PayloadBytes, entry.FilePath);
    return entry;
  }

  /// <summary>
  /// Delete failures are only logged, because a file that is left behind is removed by the wipe at
  /// the next startup.
  /// </summary>
  private void TryDeleteContentFile(string path)
  {
    try
    {
      File.Delete(path);
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
      _logger.LogDebug(ex, "Could not delete cached payload file {Path}", path);
    }
  }

  public void Dispose()
  {
    _entries.Dispose();
    // Leases are not tracked, so this disposes every semaphore whether or not a lease on it is
    // still held.
    foreach (var generationLock in _generationLocks.Values)
      generationLock.Dispose();
  }

  /// <summary>
  /// Releases the single-flight generation lock once, on dispose.
  /// </summary>
  private sealed class GenerationLease(SemaphoreSlim held) : IDisposable
  {
    /// <summary>
    /// Guards against a second Dispose. Releasing a SemaphoreSlim(1, 1) beyond its maximum count
    /// throws.
    /// </summary>
    private bool _released;

    public void Dispose()
    {
      if (_released) return;
      _released = true;
      held.Release();
    }
  }
}
