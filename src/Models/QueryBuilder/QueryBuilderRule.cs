using BrameRix.Security.Validation;
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Models.QueryBuilder;

public class QueryBuilderRule : IQueryBuilderBaseRule, IValidatableObject
{
    [Required]
    public string FilterFieldId { get; set; } = default!;

    [RequiredEnumField]
    public QueryBuilderRuleOperator? Operator { get; set; } = default!;

    /// <summary>
    /// Holds the filter's comparison value.
    /// </summary>
    public string? Value { get; set; }

    /// <summary>
    /// Model validity is checked here instead of using <see cref="CustomValidationAttribute"/> because <see cref="Value"/> depends on <see cref="FilterFieldId"/> and <see cref="Operator"/>.
    /// This method also checks if complete <see cref="FilterableField"/> and <see cref="Operator"/> pair is valid and supported.
    /// </summary>
    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        var filterableField = SupportedFilterableFieldsList.Fields.FirstOrDefault(f => f.FieldName == FilterFieldId);

        if (filterableField == null)
        {
            yield return new ValidationResult($"FilterFieldId '{FilterFieldId}' is not supported.");
        }

        if (filterableField != null)
        {
            if (!filterableField.SupportedOperators.Select(o => o.Operator).ToList().Contains(Operator!.Value))
            {
                yield return new ValidationResult($"Operator '{Operator}' is not supported for FilterFieldId '{FilterFieldId}'.");
                yield break;
            }
        }

        if (filterableField != null)
        {
            var supportedOperator = filterableField.SupportedOperators.FirstOrDefault(o => o.Operator == Operator);

            if (supportedOperator == null)
            {
                yield return new ValidationResult($"Operator '{Operator}' is not supported for FilterFieldId '{FilterFieldId}'.");
            }
            else
            {
                var valueDataType = supportedOperator.ValueFieldDataType;
                var valueDataTypeValidationResult = QueryBuilderRulesEvaluator.TryToConvertValueToDataTypeAsync(valueDataType, Value).Result;

                if (valueDataTypeValidationResult.Item1 == false)
                {
                    yield return new ValidationResult($"Filtration rule value is invalid: {valueDataTypeValidationResult.Item2.ErrorMessage}");
                }
            }
        }
    }
}
