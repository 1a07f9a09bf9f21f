/*
 * Carries one AWS region for JSON output in three name forms: system, display and full.
 */
using System.Text.Json.Serialization;

namespace BrameRix.Dtos.SettingsDto;

public class AWSRegionOutputDto
{
    [JsonPropertyName("systemName")]
    public string SystemName { get; set; } = null!;

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = null!;

    [JsonPropertyName("fullName")]
    public string FullName { get; set; } = null!;
}
