/*
 * Pairs an export's item count with its optional last update time.
 */
#nullable enable
namespace BrameRix.Dtos.SettingsDto.ExportsDtos;

public sealed record ExportItemsCountAndLastUpdateDto(long ItemsCount, DateTime? LastUpdatedAt);
