/*
 * Public v1 input for one indicator attribute: a type from a fixed set, plus a name and a value.
 */
using System.ComponentModel.DataAnnotations;
using Helpers = BrameRix.Helpers;

namespace BrameRix.Dtos.PublicAPI.v1.IndicatorsDtos;

[Helpers.CustomSwaggerSchemaId("IndicatorAttributeInput")]
// ReSharper disable once InconsistentNaming
public class PublicApiV1IndicatorAttributeInputDto
{
    /// <summary>
    /// Only the lowercase words string, url and date match; other spellings fail.
    /// </summary>
    [Required]
    [AllowedValues("string", "url", "date",
        ErrorMessage = "The type field value is invalid, allowed values are: string, url & date")]
    public string Type { get; set; } = null!;

    [Required]
    public string Name { get; set; } = null!;

    [Required]
    public string Value { get; set; } = null!;
}
