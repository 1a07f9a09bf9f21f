/*
 * Maps the facts and outcome records that Ansible runs report for each host, as read by
 * System.Text.Json. AnsibleHostFacts mixes standard gathered facts, under ansible_ keys, with
 * custom keys that describe available, installed and detected Suricata and Filebeat software,
 * detected instances, error output and rules registration results. Nearly every member is
 * nullable, so a key the run did not report stays null and does not fail the read.
 * SingleFailedModule and SingleHostStat hold per-module failure details and the per-host summary
 * counters.
 */
using BrameRix.Models;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BrameRix.Dtos.AnsibleDtos;

public class AnsibleHostFacts
{
    [JsonPropertyName("ansible_architecture")] public string? Architecture { get; set; }
    [JsonPropertyName("ansible_distribution")] public string? Distribution { get; set; }
    [JsonPropertyName("ansible_distribution_version")] public string? DistributionVersion { get; set; }
    [JsonPropertyName("ansible_kernel")] public string? Kernel { get; set; }
    [JsonPropertyName("ansible_kernel_version")] public string? KernelVersion { get; set; }
    [JsonPropertyName("ansible_python_version")] public string? PythonVersion { get; set; }
    [JsonPropertyName("ansible_interfaces")] public List<string>? Interfaces { get; set; }

    [JsonPropertyName("latest_available_suricata_version")] public string? LatestAvailableSuricataVersion { get; set; }
    /// <summary>
    /// Version lists hold whatever strings the run reports; nothing here parses or orders them.
    /// </summary>
    [JsonPropertyName("available_suricata_versions")] public ICollection<string>? AvailableSuricataVersions { get; set; }
    [JsonPropertyName("installed_suricata_version")] public string? InstalledSuricataVersion { get; set; }

    [JsonPropertyName("latest_available_filebeat_version")] public string? LatestAvailableFilebeatVersion { get; set; }
    [JsonPropertyName("available_filebeat_versions")] public ICollection<string>? AvailableFilebeatVersions { get; set; }
    [JsonPropertyName("installed_filebeat_version")] public string? InstalledFilebeatVersion { get; set; }

    [JsonPropertyName("detected_suricata_installed")] public bool? DetectedSuricataInstalled { get; set; }
    [JsonPropertyName("detected_suricata_binary_path")] public string? DetectedSuricataBinaryPath { get; set; }
    [JsonPropertyName("detected_suricata_version")] public string? DetectedSuricataVersion { get; set; }
    /// <summary>
    /// Read as a nested SuricataBuildFlags object; null when the key is absent or JSON null.
    /// </summary>
    [JsonPropertyName("detected_suricata_build_flags")] public SuricataBuildFlags? DetectedSuricataBuildFlags { get; set; }
    [JsonPropertyName("detected_suricata_instances")] public ICollection<DetectedSuricataInstance>? DetectedSuricataInstances { get; set; }
    /// <summary>
    /// Kept as the raw integer the run reports; no mapping to a named type is done here.
    /// </summary>
    [JsonPropertyName("detected_platform_type")] public int? DetectedPlatformType { get; set; }
    /// <summary>
    /// Being bool?, this tells a key that was not reported (null) apart from an explicit false.
    /// </summary>
    [JsonPropertyName("existing_installation_guard_triggered")] public bool? ExistingInstallationGuardTriggered { get; set; }

    [JsonPropertyName("detected_suricata_config_platform_managed")] public bool? DetectedSuricataConfigPlatformManaged { get; set; }
    [JsonPropertyName("config_backup_path")] public string? ConfigBackupPath { get; set; }

    /// <summary>
    /// Keys prefixed bramerix_ are custom facts set by the run itself, not standard Ansible facts.
    /// </summary>
    [JsonPropertyName("bramerix_task_error_stdout_lines")] public List<string>? TaskErrorStdoutLines { get; set; }
    [JsonPropertyName("bramerix_task_error_stderr_lines")] public List<string>? TaskErrorStderrLines { get; set; }

    [JsonPropertyName("bramerix_suricata_log_lines")] public List<string>? SuricataLogLines { get; set; }
    [JsonPropertyName("bramerix_suricata_log_path")] public string? SuricataLogPath { get; set; }

    [JsonPropertyName("bramerix_rules_registration_outcomes")] public List<RulesRegistrationInstanceOutcome>? RulesRegistrationOutcomes { get; set; }
}

/// <summary>
/// One Suricata instance found on a host. The string members default to empty, so a missing key
/// yields "" and not null; Interfaces stays null when absent, and IsRunning stays false.
/// </summary>
public class DetectedSuricataInstance
{
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("configPath")] public string ConfigPath { get; set; } = "";
    [JsonPropertyName("serviceName")] public string ServiceName { get; set; } = "";
    [JsonPropertyName("rulesDir")] public string RulesDir { get; set; } = "";
    [JsonPropertyName("logDir")] public string LogDir { get; set; } = "";
    [JsonPropertyName("socketPath")] public string SocketPath { get; set; } = "";
    [JsonPropertyName("interfaces")] public List<string>? Interfaces { get; set; }
    [JsonPropertyName("interfacesSource")] public string? InterfacesSource { get; set; }
    [JsonPropertyName("isRunning")] public bool IsRunning { get; set; }
}

/// <summary>
/// One instance's rules registration result; Status and Reason are free strings, empty when
/// omitted.
/// </summary>
public class RulesRegistrationInstanceOutcome
{
    [JsonPropertyName("instance")] public string Instance { get; set; } = "";
    [JsonPropertyName("status")] public string Status { get; set; } = "";
    [JsonPropertyName("reason")] public string Reason { get; set; } = "";
}

/// <summary>
/// Failure details for one module, held in the FailedModules dictionary of a per-host task result.
/// </summary>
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
    [JsonPropertyName("warnings")]
    public ICollection<string>? Warnings { get; set; }
}

/// <summary>
/// Per-host summary counters. Each one stays 0 when its key is missing, so a host with no failures
/// or unreachable key reads as 0 for both.
/// </summary>
public class SingleHostStat
{
    [JsonPropertyName("changed")]
    public int Changed { get; set; }
    [JsonPropertyName("failures")]
    public int Failures { get; set; }
    [JsonPropertyName("ignored")]
    public int Ignored { get; set; }
    [JsonPropertyName("ok")]
    public int Ok { get; set; }
    [JsonPropertyName("rescued")]
    public int Rescued { get; set; }
    [JsonPropertyName("skipped")]
    public int Skipped { get; set; }
    [JsonPropertyName("unreachable")]
    public int Unreachable { get; set; }
}
