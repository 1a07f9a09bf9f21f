/*
 * Holds one cached indicators entry: its creation time, enabled-indicator count and final combined
 * indicators string.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Models
{
    public class CachedIndicatorsEntryDto
    {
        [Required]
        [DataType(DataType.DateTime)]
        public required DateTime CreatedAt { get; set; }
        [Required]
        public required Int64 NumEnabledIndicators { get; set; }
        /// <summary>
        /// Required validation rejects an empty or whitespace-only string here.
        /// </summary>
        [Required]
        public required string FinalIndicatorsString { get; set; }
    }
}
