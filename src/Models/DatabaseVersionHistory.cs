/*
 * One row of the database_version_history table: a schema version the database was fully migrated
 * to, kept in Version.ToString form (for example "3.1.0"), and when that was recorded (UTC). Each
 * version appears once. DatabaseUtils writes the rows with raw SQL.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Models;

public class DatabaseVersionHistory
{
    public long Id { get; set; }

    [Required]
    public string Version { get; set; } = null!;

    [DataType(DataType.DateTime)]
    public DateTime UpdatedAt { get; set; }
}
