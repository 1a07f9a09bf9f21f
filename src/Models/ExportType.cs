/*
 * Two kinds of exportable content, IDS rules and IOCs, numbered from one.
 */
namespace BrameRix.Models
{
    public enum ExportType
    {
        IdsRules = 1,
        IOCs = 2
    }
}
