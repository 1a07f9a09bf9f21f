/*
 * Describes one failed module from a host result: its failed flag, module stdout and stderr,
 * message, and warnings.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BrameRix.Dtos.AnsibleDtos;

public class SingleFailedModule
{
    [JsonPropertyName("failed")]
    public bool Failed { get; set; }

    [JsonPropertyName("module_stderr")]
    public string? ModuleStdErr { get; set; }

    [JsonPropertyName("module_stdout")]
    public string? ModuleStdOut { get; set; }

    [JsonPropertyName("msg")]
    public string? Msg { get; set; }

    /// <summary>
    /// Stays null when "warnings" is absent from the JSON.
    /// </summary>
    [JsonPropertyName("warnings")]
    public ICollection<string> Warnings { get; set; }
}
