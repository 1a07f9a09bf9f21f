/*
 * Lists the rule values open to override, numbered one to four.
 */
using System;

namespace BrameRix.Dtos.IDSRuleDtos
{
    public enum OverridableRuleValue
    {
        Action = 1, //Must be the first member
        Priority = 2,
        Target = 3,
        Threshold = 4,
    }
}
