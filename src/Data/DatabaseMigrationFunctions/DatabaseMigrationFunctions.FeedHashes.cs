/*
 * Clears the feeds' download hashes, so every feed is downloaded and processed again after the
 * upgrade instead of being skipped as unchanged.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameRix.Data.DatabaseMigrationFunctions
{
    public static partial class DatabaseMigrationFunctions
    {
        private static async Task ResetFeedDownloadHashesAsync(BrameRixContext dbContext, ILogger logger)
        {
            var feedsCount = await dbContext.Feeds
                .ExecuteUpdateAsync(s => s.SetProperty(f => f.LastDownloadedVersionHash, (string?)null));

            logger.LogInformation("Migration v3.1.0 → v3.2.0: cleared the download hash of {Count} feed(s).", feedsCount);
        }
    }
}
