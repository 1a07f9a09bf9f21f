/*
 * One entry of the "message" list in Suricata's ruleset statistics: how many rules were loaded
 * and how many failed to load.
 */
using System.Text.Json.Serialization;

namespace BrameRix.Dtos.SuricataDtos;

public class SuricataRulesStatsMessage
{
    [JsonPropertyName("rules_loaded")]
    public ulong RulesLoaded { get; set; }

    [JsonPropertyName("rules_failed")]
    public ulong RulesFailed { get; set; }
}
