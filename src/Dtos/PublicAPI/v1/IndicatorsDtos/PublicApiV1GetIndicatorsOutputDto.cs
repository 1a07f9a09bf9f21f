/*
 * Public v1 response for an indicator listing, together with the parameters that produced it.
 */
using Helpers = BrameRix.Helpers;

// ReSharper disable once CheckNamespace
namespace BrameRix.Dtos.PublicAPI.v1.IndicatorsDtos;

[Helpers.CustomSwaggerSchemaId("RequestParameters")]
public class RequestParametersDto
{
    public string? ValueFilter { get; set; }
    public string[]? Type { get; set; }
    public string[]? Status { get; set; }
    public string? AttributeName { get; set; }
    public string? AttributeValue { get; set; }
    public string? OrderBy { get; set; }
    public string? OrderDirection { get; set; }
    public int? PageNumber { get; set; }
    public int? PageSize { get; set; }
}

[Helpers.CustomSwaggerSchemaId("GetIndicatorsData")]
public class PublicApiV1GetIndicatorsOutputDto
{
    public required RequestParametersDto RequestParameters { get; set; }
    public required int CurrentPage { get; set; }
    public required int IndicatorsPerPage { get; set; }
    /// <summary>
    /// Page counts sit beside TotalIndicators so clients can page without working the numbers out
    /// again.
    /// </summary>
    public required int TotalPages { get; set; }
    public required int TotalIndicators { get; set; }
    public required ICollection<PublicApiV1IndicatorOutputDto> Indicators { get; set; }
}
