/*
 * Keyed cache of generated files: TryOpenFresh takes a caller's freshness predicate and guarantees
 * a non-null stream and entry when it returns true, while regeneration uses a disposable lease and
 * a writer that may be null.
 */
using System.Diagnostics.CodeAnalysis;

namespace BrameRix.Infrastructure.GeneratedFileCaching;

public interface IGeneratedFileCache
{
    bool TryOpenFresh(
        string key,
        Func<GeneratedFileCacheEntry, bool> isFresh,
        [NotNullWhen(true)] out Stream? contentStream,
        [NotNullWhen(true)] out GeneratedFileCacheEntry? entry);

    Task<IDisposable> AcquireGenerationLeaseAsync(
        string key,
        TimeSpan? maxWait);

    GeneratedFileCacheWriter? BeginWrite(string key);

    void Remove(string key);
}
