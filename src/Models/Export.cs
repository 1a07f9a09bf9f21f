/*
 * A pull export of IDS rules or indicators: its unique name, the key a client must present, what is
 * exported, in which output format, and the export settings stored as JSON.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Models;

public class Export
{
    public long Id { get; set; }

    [Required]
    public string Name { get; set; } = null!;

    public string? Description { get; set; }

    public bool IsEnabled { get; set; }

    [Required]
    public string AuthKey { get; set; } = null!;

    public ExportType Type { get; set; }

    public ExportOutputFormat OutputFormat { get; set; }

    public ExportSettings? Settings { get; set; }

    [DataType(DataType.DateTime)]
    public DateTime CreatedAt { get; set; }

    [DataType(DataType.DateTime)]
    public DateTime UpdatedAt { get; set; }
}
