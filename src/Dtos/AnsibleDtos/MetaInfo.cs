/*
 * Task metadata taken from JSON: an id, a name and a start/end Duration, all held as strings.
 */
using System.Text.Json.Serialization;

namespace BrameRix.Dtos.AnsibleDtos;

public class MetaInfo
{
    [JsonPropertyName("duration")]
    public Duration Duration { get; set; }
    
    [JsonPropertyName("id")]
    public string Id { get; set; }
    
    [JsonPropertyName("name")]
    public string Name { get; set; }
}
