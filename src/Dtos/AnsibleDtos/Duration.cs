/*
 * Stores a task's start and end as unparsed strings.
 */
using System.Text.Json.Serialization;

namespace BrameRix.Dtos.AnsibleDtos;

public class Duration
{
    [JsonPropertyName("end")]
    public string End { get; set; }
    
    [JsonPropertyName("start")]
    public string Start { get; set; }
}
