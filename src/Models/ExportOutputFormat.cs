/*
 * Export output formats numbered one to five: plain text, STIX 2.1, Suricata datasets and
 * datareps, and indicators emitted as Suricata rules.
 */
namespace BrameRix.Models
{
    public enum ExportOutputFormat {
        Text = 1,
        Stix21 = 2,
        SuricataDataSets = 3,
        SuricataDataReps = 4,
        /// <summary>
        /// Suricata detection rules that `alert` when a destination host or destination host:port matches the exported indicator (one rule per indicator, from the SuricataSidRange). Used to put MISP IoCs on the wire.
        /// </summary>
        IOCsAsSuricataRules = 5,
    }
}
