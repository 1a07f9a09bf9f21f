/*
 * Request to revert a configuration group's settings to the set identified by ConfSetId; notes are
 * mandatory.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace BrameRix.Dtos.ConfGroupDto;

public class RevertConfGroupSettingInputDto
{
    [Required]
    [JsonPropertyName("confSetId")]
    public long ConfSetId { get; set; }
    [Required]
    [JsonPropertyName("notes")]
    public string Notes { get; set; } = null!;
}
