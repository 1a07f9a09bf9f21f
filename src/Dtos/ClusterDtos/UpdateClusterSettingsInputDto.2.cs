using System.ComponentModel.DataAnnotations;

namespace BrameRix.Dtos.ClusterDtos
{
    // Cluster-wide settings, grouped by section (distinct from the flat capability
    // booleans of `UpdateClusterCapabilitiesInputDto`).
    public class UpdateClusterSettingsInputDto
    {
        [Required]
        public LogManagementSettingsInputDto LogManagement { get; set; }

        public RulesManagementSettingsInputDto RulesManagement { get; set; }
    }
}
