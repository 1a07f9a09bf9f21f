/*
 * Values for the IDS rules management settings; the route names which one is written.
 */
namespace BrameRix.Dtos.SettingsDto;

public class UpdateIdsRulesManagementSettingsInputDto
{
    public bool DeleteExpiredRules { get; set; }

    public int? DeleteExpiredRulesAfter { get; set; }
}
