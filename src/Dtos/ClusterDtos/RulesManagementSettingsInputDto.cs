/*
 * Input with one required flag, nullable so omitting it fails validation.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Dtos.ClusterDtos
{
    public class RulesManagementSettingsInputDto
    {
        [Required]
        public bool? AutoRegisterRulesInConfig { get; set; }
    }
}
