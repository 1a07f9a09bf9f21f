/*
 * Returns a stored export to clients with its identity, access key, type, output format, settings
 * and timestamps, as plain settable properties.
 */
using System;
using BrameRix.Models;

namespace BrameRix.Dtos.SettingsDto.ExportsDtos;

public class ExportOutputDto
{
    public long Id { get; set; }

    /// <summary>
    /// not available for IDS_RULES exports
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// not available for IDS_RULES exports
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// not available for IDS_RULES exports
    /// </summary>
    public bool IsEnabled { get; set; }

    /// <summary>
    /// not available for IDS_RULES exports
    /// </summary>
    public string AuthKey { get; set; }

    public ExportType Type { get; set; }

    public ExportOutputFormat OutputFormat { get; set; }
    /// <summary>
    /// Uses the same ExportSettings type as ExportInputDto, so settings pass between input and
    /// output with no conversion type in between.
    /// </summary>
    public ExportSettings Settings { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
