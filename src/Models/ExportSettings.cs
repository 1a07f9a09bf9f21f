/*
 * Settings of a pull export, stored as JSON. A rules export may use its own rule filter and its own
 * rule transformation settings instead of the global ones; an indicator export exported as rules
 * numbers them from SidRangeStart. The use-custom flags are nullable so that input validation can
 * tell a missing choice from false.
 */
using BrameRix.Dtos.SettingsDto;
using BrameRix.Models.QueryBuilder;
using BrameRix.Security.Validation;

namespace BrameRix.Models;

public class ExportSettings
{
    public bool? UseCustomFiltrationSettings { get; set; }

    public QueryBuilderRulesGroup? CustomFiltrationSettings { get; set; }

    public bool? UseCustomIdsRulesTransformationSettings { get; set; }

    public UpdateIdsRulesTransformationSettingsInputDto? CustomIdsRulesTransformationSettings { get; set; }

    [IsValidRuleSidRangeStart]
    public long? SidRangeStart { get; set; }
}
