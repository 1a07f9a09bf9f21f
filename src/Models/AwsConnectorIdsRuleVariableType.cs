/*
 * Two IDS rule variable kinds, IP set and port, numbered from one.
 */
namespace BrameRix.Models
{
    public enum AwsConnectorIdsRuleVariableType {
        //must be matched with ConnectorAttributeType with Name starts with Suricata.
        IP_SET = 1, 
        PORT = 2,
    }
}
