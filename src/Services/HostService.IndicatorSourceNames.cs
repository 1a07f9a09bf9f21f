/*
 * Walks the enabled IP and IP-with-port indicators in ascending Id order, one page at a time,
 * counting them and collecting their source names into a set that is returned sorted.
 */
using BrameRix.Models;
using BrameRix.Services.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace BrameRix.Services;

public partial class HostService : IHostService
{
    private async Task<(List<string> sourceNames, long count)> GetIndicatorSourceNames(long score)
    {
        var sourceNames = new HashSet<string>();
        long count = 0;
        // Starting at 0 lets the first page take every row with a positive Id.
        var lastId = 0L;

        while (true)
        {
            var rows = await _dbcontext.Indicators
                .AsNoTracking()
                .Where(i => i.Status == IndicatorStatus.Enabled)
                .Where(i => i.Type == IndicatorType.IP || i.Type == IndicatorType.IP_PORT)
                .Where(i => score == 0 || i.Score == score)
                .Where(i => i.Id > lastId)
                .OrderBy(i => i.Id)
                .Take(IndicatorFetchChunkSize)
                .Select(i => new
                {
                    i.Id,
                    i.Sources
                })
                .ToListAsync();

            // The loop only ends on an empty page.
            if (rows.Count == 0)
                break;

            lastId = rows[^1].Id;
            count += rows.Count;
            // The set drops names repeated across rows or pages, and rows whose Sources is null
            // add nothing.
            sourceNames.UnionWith(rows
                .Where(row => row.Sources != null)
                .SelectMany(row => row.Sources)
                .Select(source => source.Name));
        }

        return (sourceNames.OrderBy(n => n).ToList(), count);
    }
}
