/*
 * Models one host's outcome for one task: changed, failed and unreachable flags, return code,
 * stdout and stderr, per-module failures, messages, nested results and optional gathered facts.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

using BrameRix.Infrastructure.JsonConverters;

namespace BrameRix.Dtos.AnsibleDtos;

/// <summary>
/// Exposes only the msg of each entry in a host result's results list.
/// </summary>
public class HostTaskResults
{
    [JsonPropertyName("msg")]
    public string Msg { get; set; }
}
public class SingleAnsibleTaskHostResult 
{
    [JsonPropertyName("action")]
    public string? Action { get; set; }
    
    [JsonPropertyName("changed")]
    public bool Changed { get; set; }

    [JsonPropertyName("exception")]
    public string? Exception { get; set; }

    [JsonPropertyName("failed")]
    public bool Failed { get; set; }

    /// <summary>
    /// Keys are taken as-is from the failed_modules JSON object; it stays null when the key is
    /// absent.
    /// </summary>
    [JsonPropertyName("failed_modules")]
    public Dictionary<string, SingleFailedModule>? FailedModules { get; set; }

    [JsonPropertyName("reason")]
    public string? Reason { get; set; }

    [JsonPropertyName("module_stdout")]
    public string? moduleStdOut { get; set; }
    
    [JsonPropertyName("module_stderr")]
    public string? moduleStdErr { get; set; }
    
    [JsonPropertyName("msg")]
    public string? Msg { get; set; }

    /// <summary>
    /// Read through AnsibleResultsConverter instead of the default collection handling.
    /// </summary>
    [JsonPropertyName("results")]
    [JsonConverter(typeof(AnsibleResultsConverter))]
    public ICollection<HostTaskResults>? Results { get; set; }

    /// <summary>
    /// Rc defaults to 0 when "rc" is missing, so a 0 alone does not show that a command ran.
    /// </summary>
    [JsonPropertyName("rc")]
    public int Rc { get; set; }
   
    [JsonPropertyName("stdout_lines")]
    public ICollection<string>? StdOutLines { get; set; }

    [JsonPropertyName("stderr_lines")]
    public ICollection<string>? StdErrLines { get; set; }

    [JsonPropertyName("unreachable")]
    public bool Unreachable { get; set; }

    /// <summary>
    /// Stays null unless the result carries ansible_facts; ClusterTaskOutputDto guards against a
    /// null Facts.
    /// </summary>
    [JsonPropertyName("ansible_facts")]
    public AnsibleHostFacts AnsibleFacts { get; set; }
}
