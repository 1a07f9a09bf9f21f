/*
 * Validated request that sets six cluster capability flags, each nullable and [Required], so
 * omitting any fails validation; the last three members are optional.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Dtos.ClusterDtos
{
    public class UpdateClusterCapabilitiesInputDto
    {
        [Required]
        public bool? RulesManagement { get; set; }

        [Required]
        public bool? HealthMonitoring { get; set; }

        [Required]
        public bool? ServiceControl { get; set; }

        [Required]
        public bool? PackageManagement { get; set; }

        [Required]
        public bool? ConfigurationManagement { get; set; }

        [Required]
        public bool? LogManagement { get; set; }

        /// <summary>
        /// Neither nullable nor required, so an omitted value stays true.
        /// </summary>
        public bool BackupExistingConfig { get; set; } = true;

        /// <summary>
        /// Has no validation attribute, so null is accepted here and below.
        /// </summary>
        public TargetSoftwareInputDto IdsSoftwareForPmEnablement { get; set; }

        public ICollection<CmEnablementProfileInputDto> ProfilesForCmEnablement { get; set; }
    }
}
