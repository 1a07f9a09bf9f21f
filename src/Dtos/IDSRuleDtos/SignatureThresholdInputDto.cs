/*
 * A threshold as submitted for a rule. Type and Track are required, Type is one of the four
 * threshold types, and Validate adds the per-type rules of SignatureThresholdRules: seconds for
 * threshold, limit and both; track by_flow, count and multiplier ranges and no seconds for backoff.
 */
using System.ComponentModel.DataAnnotations;
using BrameRix.Security.Validation;

namespace BrameRix.Dtos.IDSRuleDtos;

public class SignatureThresholdInputDto : IValidatableObject
{
    [Required]
    [RegularExpression("^(threshold|limit|both|backoff)$", ErrorMessage = "Type can only be one of the following values: threshold, limit, both, backoff")]
    public string? Type { get; set; }

    [Required]
    public string? Track { get; set; }

    [Required]
    public long? Count { get; set; }

    public long? Seconds { get; set; }

    public long? Multiplier { get; set; }

    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext) =>
        SignatureThresholdRules.WhySuricataRefusesToLoad(Type, Track, Count, Seconds, Multiplier);
}
