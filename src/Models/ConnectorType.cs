/*
 * Connector kinds; only AWS exists, at one.
 */
namespace BrameRix.Models
{
    public enum ConnectorType
    {
        AWS = 1,
    }
}
