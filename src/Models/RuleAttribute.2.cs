/*
 * Stores a typed name/value attribute with an optional back-reference to the IDS rule it belongs
 * to.
 */
namespace BrameRix.Models
{
    public class RuleAttribute
    {
        public long Id { get; set; }

        public RuleAttributeType Type { get; set; }
        public string? Name { get; set; }
        public string? Value { get; set; }

        public IDSRule? IDSRule { get; set; } = default!;
    }
}
