using BrameRix.Dtos.ClusterDtos;
using BrameRix.Security.Validation;
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Dtos.HostDtos
{
    public class HostServiceInstanceInputDto
    {
        public Int64 Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// RegularExpressionAttribute requires the match to cover the whole value, so only
        /// "Suricata" or "Filebeat" pass. "SuricataX" fails because the match ends one character
        /// short.
        /// </summary>
        [RegularExpression("^Suricata|Filebeat$", ErrorMessage = "Unsupported Target Software")]
        public string TargetSoftwareName { get; set; }
        public SoftwareType TargetSoftwareType { get; set; }

        // List of Host Interfaces
        public ICollection<HostInterfaceInputDto>? Interfaces { get; set; }
    }
}
