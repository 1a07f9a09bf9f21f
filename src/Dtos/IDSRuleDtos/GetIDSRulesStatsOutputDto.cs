/*
 * Lists of rule categories, classtypes and rule attributes returned as IDS rule statistics.
 */
namespace BrameRix.Dtos.IDSRuleDtos
{

    public class GetIDSRulesStatsOutputDto
    {
        public ICollection<CategoryOutputDto> Categories { get; set; }
        public ICollection<string> Classtypes { get; set; }
        public ICollection<RuleAttributeOutputDto> Attributes { get; set; }
    }
}
