/*
 * Request carrying changed target software settings as a raw JsonElement, not bound to a typed
 * model here, plus required notes for the change.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrameRix.Dtos.ConfGroupDto
{

    public class UpdateConfGroupSettingsInputDto
    {
        [Required]
        [JsonPropertyName("changedTargetSoftwaresSettings")]
        public JsonElement ChangedTargetSoftwaresSettings { get; set; }

        [Required]
        [JsonPropertyName("notes")]
        public string Notes { get; set; }
    }
}
