/*
 * Group name strings; four come from nameof, so renaming those constants changes their values.
 */
namespace BrameRix.Services.SettingsService;

public static class SettingsGroups
{
    public const string IndicatorsAlerting = nameof(IndicatorsAlerting);
    public const string IdsRulesTransformation = nameof(IdsRulesTransformation);
    public const string IdsRulesManagement = nameof(IdsRulesManagement);
    /// <summary>
    /// A lowercase literal, unlike the nameof-derived constants around it.
    /// </summary>
    public const string Generic = "generic";
    public const string ClusterOperations = nameof(ClusterOperations);
}
