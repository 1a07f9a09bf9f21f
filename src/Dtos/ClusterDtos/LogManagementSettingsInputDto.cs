/*
 * Validated input for log management settings; each field is nullable and [Required], so an
 * omitted value fails validation instead of defaulting to false or zero.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Dtos.ClusterDtos
{
    public class LogManagementSettingsInputDto
    {
        [Required]
        public bool? Enabled { get; set; }

        /// <summary>
        /// Zero passes validation; negative values do not.
        /// </summary>
        [Required]
        [Range(0, int.MaxValue)]
        public int? KeepDays { get; set; }

        [Required]
        [Range(1, 99)]
        public int? DiskUtilizationThreshold { get; set; }

        [Required]
        [Range(1, 59)]
        public int? RunFrequencyMinutes { get; set; }
    }
}
