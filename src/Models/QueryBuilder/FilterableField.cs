/*
 * One entry of the filterable fields catalogue: the field name a rule sends, the model property it
 * reads (and the one that overrides it, where there is one), and the operators allowed on it.
 */
using System.Reflection;

namespace BrameRix.Models.QueryBuilder;

public class TwoIntegers
{
    public int? Value1 { get; set; }
    public int? Value2 { get; set; }
}


public class SupportedOperator
{
    public QueryBuilderRuleOperator Operator { get; set; }
    public SupportedValueDataTypes ValueFieldDataType { get; set; }
}


public class FilterableField
{
    public string? FieldName { get; set; }
    public PropertyInfo? ModelProperty { get; set; }
    public PropertyInfo? OverrideModelProperty { get; set; }
    public ICollection<SupportedOperator>? SupportedOperators { get; set; }
}
