/*
 * Output shapes for an IDS rule's change history: single field changes, batches of changes with a
 * correlation id, author and time, and a paged history that echoes its filters and ordering.
 */
using System.Text.Json.Serialization;
using BrameRix.Models;

namespace BrameRix.Dtos.IDSRuleDtos
{
    public class RuleChangeOutputDto
    {
        /// <summary>
        /// The required modifier makes every object initializer set each member, so mapping code
        /// cannot leave one out.
        /// </summary>
        public required long Id { get; set; }
        public required long SignatureId { get; set; }
        public required long SignatureRev { get; set; }
        public required RuleChangeType RuleChangeType { get; set; }
        public required RuleChangedItem RuleChangedItem { get; set; }
        public required string OldValue { get; set; }
        public required string NewValue { get; set; }
    }
    /// <summary>
    /// One batch of changes, with who made it and when, holding its individual field changes as a
    /// list.
    /// </summary>
    public class GroupedRuleChangesOutputDto
    {
        public required long SequentialGroupId { get; set; }
        public required Guid ChangesCorrelationId { get; set; }
        public required string CreatedBy { get; set; }
        public required DateTime CreatedAt { get; set; }
        public required ICollection<RuleChangeOutputDto> IndividualRuleChanges { get; set; }
    }

    public class IdsRuleChangesHistoryOutputDto
    {
        public required long SignatureId { get; set; }
        public required int TotalChanges { get; set; }
        public required int ChangesPerPage { get; set; }
        public required int TotalPages { get; set; }
        public required int CurrentPage { get; set; }
        /// <summary>
        /// Still required although nullable: initializers must assign it, even if only to null.
        /// </summary>
        public required RuleChangeType? RuleChangeTypeFilter { get; set; }
        public required RuleChangedItem? RuleChangedItemFilter { get; set; }
        public required string? CreatedByFilter { get; set; }
        public required DateTime? CreatedAtFromFilter { get; set; }
        public required DateTime? CreatedAtToFilter { get; set; }
        public required string? OrderBy { get; set; }
        public required bool DescendingOrder { get; set; }
        public required ICollection<GroupedRuleChangesOutputDto> GroupedRuleChanges { get; set; }
    }
}
