/*
 * Shapes one page of an indicator query for public v1 callers. The query's filters and paging
 * values are held in RequestParametersDto, next to the page counts and the indicators themselves.
 */
using System;
using System.Collections.Generic;

namespace BrameRix.Dtos.PublicAPI.v1.IndicatorsDtos;

[global::BrameRix.Helpers.CustomSwaggerSchemaId("RequestParameters")]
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

[global::BrameRix.Helpers.CustomSwaggerSchemaId("GetIndicatorsData")]
public class PublicApiV1GetIndicatorsOutputDto
{
    /// <summary>
    /// Because these members are marked required, every one of them must be set in the object
    /// initializer or the code does not compile.
    /// </summary>
    public required RequestParametersDto RequestParameters { get; set; }
    public required int CurrentPage { get; set; }
    public required int IndicatorsPerPage { get; set; }
    public required int TotalPages { get; set; }
    public required int TotalIndicators { get; set; }
    public required ICollection<PublicApiV1IndicatorOutputDto> Indicators { get; set; }
}
