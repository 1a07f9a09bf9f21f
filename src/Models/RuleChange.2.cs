namespace BrameRix.Models
{
    /// <summary>
    /// Represents an atomic change (i.e. one attribute) on a rule.
    /// </summary>
    public class RuleChange
    {
        public long Id { get; set; }

        /// <summary>
        /// The SID of the rule which this change applies to.
        /// </summary>
        public required long SignatureId { get; set; }

        /// <summary>
        /// Represents a cluster of changes (usually created at the same time).
        /// </summary>
        public required Guid ChangesCorrelationId { get; set; }

        /// <summary>
        /// Contains the revision number of the rule prior to this change applying (i.e., not the new rev).
        /// </summary>
        public required long SignatureRev { get; set; }

        /// <summary>
        /// The type of attribute change (add, remove, edit).
        /// </summary>
        public required RuleChangeType ChangeType { get; set; }

        /// <summary>
        /// Contains the type of the item that was changed in the rule (action, msg, sid, etc).
        /// </summary>
        public required RuleChangedItem ChangedItem { get; set; }

        /// <summary>
        /// Contains the value before this change.
        /// </summary>
        public string? OldValue { get; set; }

        /// <summary>
        /// Contains the value after this change.
        /// </summary>
        public string? NewValue { get; set; }

        /// <summary>
        /// Contains the username of the person who created this change.
        /// </summary>
        public required string CreatedBy { get; set; }

        /// <summary>
        /// The timestamp at which this change was created.
        /// </summary>
        public required DateTime CreatedAt { get; set; }
    }
}
