/*
 * Marks an operator or value data type with the token that stands for it in a query string.
 */
namespace BrameRix.Models.QueryBuilder;

[AttributeUsage(AttributeTargets.Field)]
public class QueryStringAttribute : Attribute
{
    public string Value { get; }

    public QueryStringAttribute(string value)
    {
        Value = value;
    }
}
