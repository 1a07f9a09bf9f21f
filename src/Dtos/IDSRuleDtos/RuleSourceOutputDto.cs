/*
 * A source of a rule as returned by the API.
 */
namespace BrameRix.Dtos.IDSRuleDtos;

public class RuleSourceOutputDto
{
    public long Id { get; set; }
    public string? Name { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
