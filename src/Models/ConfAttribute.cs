/*
 * One configuration setting or template of a target software: its key and value, where the
 * console shows it (section, subsection, order, display name and options) and whether it is a
 * profile default or a file template. Every attribute belongs to a configuration profile; the ones
 * that hold a group's values also belong to a ConfSet.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Models;

public class ConfAttribute
{
    public long Id { get; set; }

    public string? TargetSoftware { get; set; }

    public string? ConfigurationSection { get; set; }

    public long ConfigurationSectionOrder { get; set; }

    public string? ConfigurationSubSection { get; set; }

    public long ConfigurationSubSectionOrder { get; set; }

    public string? DisplayName { get; set; }

    /// <summary>
    /// Editor hints for the console, such as componentName and description; stored as JSON.
    /// </summary>
    public Dictionary<string, string>? DisplayOptions { get; set; }

    public ConfAttributeType Type { get; set; }

    [Required]
    public string Key { get; set; } = null!;

    public string? Value { get; set; }

    public long Order { get; set; }

    /// <summary>
    /// True for the profile's own default rows, as opposed to values saved in a ConfSet.
    /// </summary>
    public bool IsDefault { get; set; }

    /// <summary>
    /// True when Value holds a configuration file template rather than a single setting.
    /// </summary>
    public bool IsTemplate { get; set; }

    public ConfigurationProfile ConfigurationProfile { get; set; } = null!;

    public ConfSet? ConfSet { get; set; }
}
