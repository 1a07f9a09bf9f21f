/*
 * Models one task's output from an Ansible JSON report: SingleAnsibleTask pairs the task's
 * metadata with a dictionary of per-host results keyed by host name. Each
 * SingleAnsibleTaskHostResult carries the module status flags, the return code, the output lines
 * and the facts. For looped tasks it also carries a Results collection of HostTaskResults items,
 * read through AnsibleResultsConverter. Missing keys leave references null, flags false and
 * numbers 0.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using BrameRix.Infrastructure.JsonConverters;

namespace BrameRix.Dtos.AnsibleDtos;

/// <summary>
/// Start and end stay raw strings; nothing here parses them into times.
/// </summary>
public class Duration
{
    [JsonPropertyName("end")]
    public string? End { get; set; }
    [JsonPropertyName("start")]
    public string? Start { get; set; }
}

public class MetaInfo
{
    [JsonPropertyName("duration")]
    public Duration? Duration { get; set; }
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }
    [JsonPropertyName("path")]
    public string? Path { get; set; }
}

public class HostTaskResults
{
    [JsonPropertyName("msg")]
    public string? Msg { get; set; }
    
    [JsonPropertyName("failed")]
    public bool Failed { get; set; }
    
    /// <summary>
    /// The label Ansible attaches to each loop item.
    /// </summary>
    [JsonPropertyName("_ansible_item_label")]
    public string? ItemLabel { get; set; }
    [JsonPropertyName("module_stdout")]
    public string? ModuleStdOut { get; set; }
    [JsonPropertyName("module_stderr")]
    public string? ModuleStdErr { get; set; }
    [JsonPropertyName("exception")]
    public string? Exception { get; set; }
    [JsonPropertyName("stdout_lines")]
    public ICollection<string>? StdOutLines { get; set; }
    [JsonPropertyName("stderr_lines")]
    public ICollection<string>? StdErrLines { get; set; }
    [JsonPropertyName("ansible_facts")]
    public AnsibleHostFacts? AnsibleFacts { get; set; }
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
    /// Keyed by module name as reported; null when the key is absent.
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
    /// Read and written through AnsibleResultsConverter in place of the default collection
    /// handling.
    /// </summary>
    [JsonPropertyName("results")]
    [JsonConverter(typeof(AnsibleResultsConverter))]
    public ICollection<HostTaskResults>? Results { get; set; }
    /// <summary>
    /// Defaults to 0 when rc is absent, so a missing code reads the same as a zero exit code.
    /// </summary>
    [JsonPropertyName("rc")]
    public int Rc { get; set; }
    [JsonPropertyName("stdout_lines")]
    public ICollection<string>? StdOutLines { get; set; }
    [JsonPropertyName("stderr_lines")]
    public ICollection<string>? StdErrLines { get; set; }
    /// <summary>
    /// Read from its own key, separate from Failed, so the two flags can differ and both need
    /// checking.
    /// </summary>
    [JsonPropertyName("unreachable")]
    public bool Unreachable { get; set; }
    [JsonPropertyName("ansible_facts")]
    public AnsibleHostFacts? AnsibleFacts { get; set; }
}

public class SingleAnsibleTask
{
    [JsonPropertyName("hosts")]
    public Dictionary<string, SingleAnsibleTaskHostResult>? Hosts { get; set; }
    [JsonPropertyName("task")]
    public MetaInfo? Task { get; set; }
}
