/*
 * Deserializes the full JSON output of a playbook run and pulls two things from it: the merged
 * facts gathered for one host and the host names the run covered. GetHostFacts walks every play
 * and task in order and folds each non-null facts object, first from the task result and then from
 * each of its sub-results, into one AnsibleHostFacts through MergeAnsibleFacts, so values from
 * later tasks overwrite earlier ones.
 */
using System.Reflection;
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
        AnsibleHostFacts aggregatedFacts = new();

        foreach (var play in Plays)
        {
            foreach (var task in play.Tasks) // Iterate over tasks
            {
                // Only tasks that hold a non-null result for this host contribute, so an unknown
                // host gets an empty AnsibleHostFacts, never null.
                if (task.Hosts.ContainsKey(host) && task.Hosts[host] != null) // If host exists in task
                {
                    var hostTaskResult = task.Hosts[host];

                    // Merge Task-Level Ansible Facts
                    if (hostTaskResult.AnsibleFacts != null)
                    {
                        MergeAnsibleFacts(aggregatedFacts, hostTaskResult.AnsibleFacts);
                    }

                    // Merge Sub-Task Ansible Facts (If "results" exists)
                    if (hostTaskResult.Results != null)
                    {
                        foreach (var subTask in hostTaskResult.Results)
                        {
                            if (subTask.AnsibleFacts != null)
                            {
                                MergeAnsibleFacts(aggregatedFacts, subTask.AnsibleFacts);
                            }
                        }
                    }
                }
            }
        }

        return aggregatedFacts;
    }
    /// <summary>
    /// Copies every public readable and writable property whose value is not null, so a task that
    /// gathered only some facts keeps the values set by earlier tasks instead of clearing them.
    /// </summary>
    private static void MergeAnsibleFacts(AnsibleHostFacts target, AnsibleHostFacts source)
    {
        var properties = source.GetType().GetProperties().Where(prop => prop.CanRead && prop.CanWrite);

        foreach (var prop in properties)
        {
            var value = prop.GetValue(source);
            if (value != null)
            {
                prop.SetValue(target, value); // Overwrite target values with source data
            }
        }
    }

    /// <summary>
    /// Reads the host keys from the first task of the first play only, so a host missing from that
    /// task is not listed; returns null when there is no play or the play has no task.
    /// </summary>
    public List<string>? GetHostsFQDNs()
    {
        SinglePlay? singlePlay = Plays.FirstOrDefault();
        if (singlePlay == null)
            return null;

        SingleAnsibleTask? task = singlePlay.Tasks.FirstOrDefault();
        if (task == null)
            return null;

        return task.Hosts.Keys.ToList();
    }

}
