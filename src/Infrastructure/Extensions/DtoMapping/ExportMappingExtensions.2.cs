/*
 * Copies every Export field one-to-one into an ExportOutputDto, with nothing computed or filtered.
 * The collection overload maps each export in source order into a new list.
 */
using BrameRix.Dtos.SettingsDto.ExportsDtos;
using BrameRix.Models;

namespace BrameRix.Infrastructure.Extensions.DtoMapping;

public static class ExportMappingExtensions
{
    public static ExportOutputDto ToDto(this Export export)
    {
        return new ExportOutputDto
        {
            Id = export.Id,
            Name = export.Name,
            Description = export.Description,
            IsEnabled = export.IsEnabled,
            AuthKey = export.AuthKey,
            Type = export.Type,
            OutputFormat = export.OutputFormat,
            Settings = export.Settings,
            CreatedAt = export.CreatedAt,
            UpdatedAt = export.UpdatedAt
        };
    }

    public static ICollection<ExportOutputDto> ToDto(this IEnumerable<Export> exports)
    {
        return exports.Select(e => e.ToDto()).ToList();
    }
}
