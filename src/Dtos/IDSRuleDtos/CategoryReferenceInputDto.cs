/*
 * Reference to an existing rule category by id.
 */
namespace BrameRix.Dtos.IDSRuleDtos;

public class CategoryReferenceInputDto
{
    public long Id { get; set; }
}
