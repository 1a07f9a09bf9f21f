/*
 * Chooses what gets exported: IDS rules (1) or IOCs (2).
 */
namespace BrameRix.Models
{
    public enum ExportType
    {
        IdsRules = 1,
        IOCs=2
    }
}
