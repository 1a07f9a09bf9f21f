/*
 * Reference to a configuration profile by id, with an optional name.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace BrameRix.Dtos.ClusterDtos;

public class ConfigurationProfileReferenceInputDto
{
    /// <summary>
    /// The upper bound is long.MaxValue, so only the lower bound matters: an omitted id binds as 0
    /// and fails.
    /// </summary>
    [Range(typeof(long), "1", "9223372036854775807", ErrorMessage = "The configuration profile's Id must be 1 or more.")]
    [JsonPropertyName("id")]
    public long Id { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }
}
