/*
 * Stores one named setting value, optionally placed in a group.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Models;


public class Setting
{
    public long Id { get; set; }

    /// <summary>
    /// Nullable, so a setting may sit outside any group.
    /// </summary>
    public string? Group { get; set; }

    public string Name { get; set; } = null!;

    public string Value { get; set; } = null!;

    public DateTime CreatedAt { get; set; }

    public DateTime UpdatedAt { get; set; }
}
