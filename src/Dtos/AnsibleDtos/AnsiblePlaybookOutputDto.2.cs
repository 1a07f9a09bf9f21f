/*
 * Reads the JSON report of an Ansible playbook run and extracts per-host data from it.
 * GetHostFacts walks every play and task in order and copies each readable, writable, non-null
 * fact property for the host onto one result object, so a later task overwrites values set by an
 * earlier one. GetHostsFQDNs lists the hosts from the first task of the first play.
 */
using System.Text.Json;
using System.Text.Json.Serialization;


namespace BrameRix.Dtos.AnsibleDtos;

public class AnsiblePlaybookOutputDto
{

    [JsonPropertyName("custom_stats")]
    public JsonElement CustomStats { get; set; }


    [JsonPropertyName("global_custom_stats")]
    public JsonElement GlobalCustomStats { get; set; }


    [JsonPropertyName("plays")]
    public List<SinglePlay> Plays { get; set; }

    [JsonPropertyName("stats")]
    public Dictionary<string, SingleHostStat> HostsStats { get; set; }

    public AnsibleHostFacts GetHostFacts(string host)
    {
        var ansibleHostFacts = new AnsibleHostFacts();

        foreach (var play in Plays)
        {
            foreach (var singleTask in play.Tasks)
            {
                if (singleTask.Hosts.ContainsKey(host) && singleTask.Hosts[host] != null
                                                       && singleTask.Hosts[host].AnsibleFacts != null)
                {
                    var properties = singleTask.Hosts[host].AnsibleFacts.GetType().GetProperties()
                        .Where(prop => prop.CanRead && prop.CanWrite);
                    foreach (var prop in properties)
                    {
                        var value = prop.GetValue(singleTask.Hosts[host].AnsibleFacts, null);
                        // Null values are skipped, so a task that did not report a fact leaves the
                        // value taken from an earlier task in place.
                        if (value != null)
                        {
                            prop.SetValue(ansibleHostFacts, value, null);
                        }
                    }
                }
            }
        }

        return ansibleHostFacts;
    }

    public List<string> GetHostsFQDNs()
    {
        var fPlay = Plays.FirstOrDefault();
        if (fPlay == null)
        {
            // The result is null, not an empty list, when there are no plays or the first play has
            // no tasks.
            return null;
        }

        var fTask = fPlay.Tasks.FirstOrDefault();
        if (fTask == null)
        {
            return null;
        }

        return fTask.Hosts.Keys.ToList();
    }
}
