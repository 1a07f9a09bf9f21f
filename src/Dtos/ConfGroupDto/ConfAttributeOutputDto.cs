/*
 * Describes one configuration attribute as returned to clients. It holds a key and value with
 * display metadata, and ordering values for its section and subsection. Flags tell whether the
 * value is a default, a template, or overrides the default configuration group's value, which is
 * echoed alongside.
 */
using System.ComponentModel;
using BrameRix.Models;

namespace BrameRix.Dtos.ConfGroupDto;

public class ConfAttributeOutputDto
{
    public long Id { get; set; }
    public string? TargetSoftware { get; set; }
    public string? ConfigurationSection { get; set; }
    public long ConfigurationSectionOrder { get; set; }
    public string? ConfigurationSubSection { get; set; }
    public long ConfigurationSubSectionOrder { get; set; }
    public string? DisplayName { get; set; }
    public Dictionary<string,string>? DisplayOptions { get; set; }
    public ConfAttributeType Type { get; set; }
    public string Key { get; set; } = null!;
    public string? Value { get; set; } = null!;
    public long Order { get; set; }
    /// <summary>
    /// DefaultValue is only metadata for tools that read it; the initializer is what makes the
    /// property false.
    /// </summary>
    [DefaultValue(false)]
    public bool IsDefault { get; set; } = false;
    public bool IsTemplate { get; set; }
    public bool IsOverridingDefaultConfGroupValue { get; set; }
    public string? DefaultConfGroupValue { get; set; }
}
