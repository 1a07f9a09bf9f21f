/*
 * Rule variable kinds for the AWS connector: IP sets (1) and ports (2).
 */
namespace BrameRix.Models
{
    public enum AwsConnectorIdsRuleVariableType
    {        
            IP_SET = 1, PORT = 2        
    }
}
