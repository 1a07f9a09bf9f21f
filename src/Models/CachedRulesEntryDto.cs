/*
 * Holds one cached rules entry: creation time, enabled-rule count, final combined rules string and
 * any warnings.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Models
{
    public class CachedRulesEntryDto
    {
        [Required]
        [DataType(DataType.DateTime)]
        public required DateTime CreatedAt { get; set; }
        [Required]
        public required Int64 NumEnabledRules { get; set; }
        [Required]
        public required string FinalRulesString { get; set; }
        /// <summary>
        /// Must be set, though an empty collection still passes Required validation.
        /// </summary>
        [Required]
        public required ICollection<string> Warnings { get; set; }
    }
}
