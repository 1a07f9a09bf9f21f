/*
 * Returns a stored indicator attribute with its id, type name, name, value and timestamps, as
 * filled in by PublicApiV1IndicatorOutputDto.MapType.
 */
using BrameRix.Models;
using System;

namespace BrameRix.Dtos.PublicAPI.v1.IndicatorsDtos;

[global::BrameRix.Helpers.CustomSwaggerSchemaId("IndicatorAttributeData")]
public class PublicApiV1IndicatorAttributeOutputDto
{
    public long Id { get; set; }
    public string Type { get; set; }
    public string Name { get; set; }
    public string Value { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
