
/*
 * Represents a group of filter rules or nested groups joined by one Condition. Its Validate runs
 * full DataAnnotations validation on each child and passes the child's errors up, so a tree of
 * groups is checked recursively from the root down.
 */
using BrameRix.Security.Validation;
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Models.QueryBuilder;

public class QueryBuilderRulesGroup : IQueryBuilderBaseRule, IValidatableObject
{
    [RequiredEnumField(ErrorMessage = "Condition field value is invalid.")]
    public QueryBuilderRulesGroupCondition Condition { get; set; } = default!;

    [Required]
    [MinLength(1, ErrorMessage = "Rules must contain at least 1 rule.")]
    [System.Text.Json.Serialization.JsonConverter(typeof(QueryBuilderBaseRuleConverter))]
    public ICollection<IQueryBuilderBaseRule> Rules { get; set; } = default!;

    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        foreach (var rule in Rules)
        {
            var ctx = new ValidationContext(rule, null, null);
            if (rule is QueryBuilderRule)
            {
                var results = new List<ValidationResult>();
                // Passing true checks every property attribute, not only Required. A child's own
                // Validate runs only once its attributes pass, so a rule with a missing
                // FilterFieldId reports just that error.
                if (!Validator.TryValidateObject(rule, ctx, results, true))
                {
                    foreach (var result in results)
                    {
                        yield return result;
                    }
                }
            }
            else if (rule is QueryBuilderRulesGroup)
            {
                var results = new List<ValidationResult>();
                if (!Validator.TryValidateObject(rule, ctx, results, true))
                {
                    foreach (var result in results)
                    {
                        yield return result;
                    }
                }
            }
        }
    }
}
