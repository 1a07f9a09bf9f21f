/*
 * Holds the id, type, value and score of one exported indicator.
 */
using BrameRix.Models;

namespace BrameRix.Dtos.IndicatorsDtos;

public sealed record ExportIndicatorDto(long Id, IndicatorType Type, string Value, long Score);
