/*
 * Names a source of a signature rule and links back to that rule.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Models;

public class RuleSource
{
    public long Id { get; set; }
    public string? Name { get; set; }

    public DateTime CreatedAt { get; set; }

    public DateTime? UpdatedAt { get; set; }

    // Navigation properties
    public IDSRule IDSRule { get; set; } = null!;
    /// <summary>
    /// Explicit foreign key backing the IDSRule navigation property above.
    /// </summary>
    public long IDSRuleId { get; set; }
}
