/*
 * Export formats numbered 1 to 5: text, STIX 2.1, Suricata datasets, datareps, or IOC rules.
 */
namespace BrameRix.Models
{
    public enum ExportOutputFormat
    {
        Text = 1,
        Stix21 = 2,
        SuricataDataSets = 3,
        SuricataDataReps = 4,
        IOCsAsSuricataRules = 5
    }
}
