/*
 * Holds the finished text of one generated export together with the time it was produced.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Dtos.SettingsDto.ExportsDtos;

public class CachedExportEntryDto
{
    [Required]
    [DataType(DataType.DateTime)]
    public DateTime CreatedAt { get; set; }

    [Required]
    public string FinalExportString { get; set; }
}
