/*
 * Records one change to one item of a signature at a given revision, with old and new values as
 * text.
 */
namespace BrameRix.Models;

public class RuleChange
{
    public long Id { get; set; }
    public required long SignatureId { get; set; }
    /// <summary>
    /// Shared by every change row written together, so one edit spanning several items can be
    /// grouped.
    /// </summary>
    public required Guid ChangesCorrelationId { get; set; }
    public required long SignatureRev { get; set; }
    public required RuleChangeType ChangeType { get; set; }
    public required RuleChangedItem ChangedItem { get; set; }
    public string? OldValue { get; set; }
    public string? NewValue { get; set; }

    public required string CreatedBy { get; set; }
    public required DateTime CreatedAt { get; set; }
}
