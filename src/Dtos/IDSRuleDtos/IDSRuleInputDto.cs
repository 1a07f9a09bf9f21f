/*
 * Refers to one IDS rule by its id.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Dtos.IDSRuleDtos
{

    public class IDSRuleInputDto
    {
        public long Id { get; set; }
    }

}
