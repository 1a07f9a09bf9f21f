/*
 * A rule variable defined in an exported AWS rule group: its name (for example HOME_NET), whether
 * it is an IP set or a port set, and its values as one comma-separated text.
 */
namespace BrameRix.Models;

public class AwsConnectorIdsRuleVariable
{
    public string Name { get; set; } = null!;

    public AwsConnectorIdsRuleVariableType Type { get; set; }

    public string Value { get; set; } = null!;
}
