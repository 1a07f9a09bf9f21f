/*
 * Describes one typed name-value attribute attached to an indicator in the public v1 interface.
 * The type must be one of three lowercase words, while name and value only need to be present.
 */
using BrameRix.Models;
using System.ComponentModel.DataAnnotations;

namespace BrameRix.Dtos.PublicAPI.v1.IndicatorsDtos;

[global::BrameRix.Helpers.CustomSwaggerSchemaId("IndicatorAttributeInput")]
public class PublicApiV1IndicatorAttributeInputDto
{
    /// <summary>
    /// Supported values: string, url, date (case sensitive).
    /// </summary>
    [Required]
    [AllowedValues("string", "url", "date", ErrorMessage = "The type field value is invalid, allowed values are: string, url & date")]
    public string Type { get; set; }

    /// <summary>
    /// Supported values depend on the used indicator type. 
    /// 
    /// To decide the supported values for an indicator type, please have a look at the FormattedIndicatorAttributes constant defined under IndicatorAttribute class (Models folder & IndicatorAttribute.cs file).
    /// 
    /// Example: If we are dealing with an IP Address indicator, then it will have those possible attributes: attribution, country 
    /// </summary>
    [Required]
    public string Name { get; set; }
    /// <summary>
    /// Required rejects null and, by default, also empty or whitespace-only strings.
    /// </summary>
    [Required]
    public string Value { get; set; }
}
