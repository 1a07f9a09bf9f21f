/*
 * Names a source that an indicator came from, with timestamps.
 */
namespace BrameRix.Models;

public class IndicatorSource
{
    public string Name { get; set; } = null!;

    public DateTime CreatedAt { get; set; }

    public DateTime UpdatedAt { get; set; }
}
