/*
 * Pairs a task's metadata with each host's result, keyed by the JSON keys under "hosts".
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BrameRix.Dtos.AnsibleDtos;

public class SingleAnsibleTask 
{
    [JsonPropertyName("hosts")]
    public Dictionary<string, SingleAnsibleTaskHostResult> Hosts { get; set; }
    
    [JsonPropertyName("task")]
    public MetaInfo Task { get; set; }
}
