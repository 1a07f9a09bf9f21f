/*
 * Request naming a target software and the configuration profile id to use for it; both are
 * required.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace BrameRix.Dtos.ClusterDtos;

public class CmEnablementProfileInputDto
{
    [Required]
    [JsonPropertyName("targetSoftwareName")]
    public string TargetSoftwareName { get; set; } = null!;

    [Required]
    [JsonPropertyName("configurationProfileId")]
    public long ConfigurationProfileId { get; set; }
}
