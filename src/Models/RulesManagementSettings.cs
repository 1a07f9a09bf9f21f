/*
 * Rules management settings of a cluster, with camelCase JSON names. AutoRegisterRulesInConfig
 * tells whether the rules file is registered in the engine configuration automatically; it is off
 * by default.
 */
using System.Text.Json.Serialization;

namespace BrameRix.Models;

public class RulesManagementSettings
{
    [JsonPropertyName("autoRegisterRulesInConfig")]
    public bool AutoRegisterRulesInConfig { get; set; } = false;
}
