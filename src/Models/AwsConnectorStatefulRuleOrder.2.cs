/*
 * Stateful rule ordering choices for the AWS connector: Default (1) or Strict (2).
 */
namespace BrameRix.Models
{
    public enum AwsConnectorStatefulRuleOrder
    {
        Default = 1,
        Strict = 2
    }
}
