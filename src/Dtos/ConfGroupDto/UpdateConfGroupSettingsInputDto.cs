/*
 * Carries changed per-software settings for a configuration group, together with mandatory notes.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrameRix.Dtos.ConfGroupDto;

public class UpdateConfGroupSettingsInputDto
{
    /// <summary>
    /// Bound as a raw JsonElement, so any JSON shape is accepted and this type checks no structure.
    /// </summary>
    [Required]
    [JsonPropertyName("changedTargetSoftwaresSettings")]
    public JsonElement ChangedTargetSoftwaresSettings { get; set; }
    [Required]
    [JsonPropertyName("notes")]
    public string Notes { get; set; } = null!;
}
