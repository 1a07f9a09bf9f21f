/*
 * Stateful rule evaluation order for the firewall connector: default or strict.
 */
namespace BrameRix.Models
{
    public enum AwsConnectorStatefulRuleOrder
    {
        Default = 1,
        Strict = 2,
    }
}
