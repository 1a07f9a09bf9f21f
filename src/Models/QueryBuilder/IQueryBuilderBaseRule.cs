/*
 * Common type of the two shapes a query builder entry can take, a single rule or a nested group of
 * rules, so that a group's Rules collection can hold both.
 */
namespace BrameRix.Models.QueryBuilder;

public interface IQueryBuilderBaseRule
{
}
