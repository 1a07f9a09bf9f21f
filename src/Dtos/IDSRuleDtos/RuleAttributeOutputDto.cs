/*
 * A rule attribute as returned by the API. Label is "name:value".
 */
using BrameRix.Models;

namespace BrameRix.Dtos.IDSRuleDtos;

public class RuleAttributeOutputDto
{
    public long Id { get; set; }
    public RuleAttributeType Type { get; set; }
    public string? Name { get; set; }
    public string? Value { get; set; }
    public string? Label { get; set; }
}
