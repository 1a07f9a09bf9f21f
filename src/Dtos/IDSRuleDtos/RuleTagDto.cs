/*
 * A rule attribute used as a search tag: its type, name and value. A record, so tags compare by
 * value and print their members when logged.
 */
using BrameRix.Models;

namespace BrameRix.Dtos.IDSRuleDtos;

public record RuleTagDto
{
    public RuleAttributeType Type { get; set; }
    public string? Name { get; set; }
    public string? Value { get; set; }
}
