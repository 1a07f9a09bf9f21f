/*
 * One numbered version of a configuration group's settings: who created it, when, with which
 * notes, and the attribute values it holds. A new set is added for every change, with Version one
 * above the latest.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Models;

public class ConfSet
{
    public long Id { get; set; }

    public long Version { get; set; }

    public string? Notes { get; set; }

    public ConfGroup ConfGroup { get; set; } = null!;

    public ICollection<ConfAttribute>? ConfAttributes { get; set; }

    public string? CreatedBy { get; set; }

    [DataType(DataType.DateTime)]
    public DateTime CreatedAt { get; set; }
}
