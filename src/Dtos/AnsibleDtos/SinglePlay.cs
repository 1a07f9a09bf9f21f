/*
 * Models one play from the JSON output of a playbook run and collects, for each host, every task
 * in which that host failed or could not be reached.
 */
using System.Text.Json.Serialization;

namespace BrameRix.Dtos.AnsibleDtos;

public class SinglePlay
{
    [JsonPropertyName("play")]
    public MetaInfo Play { get; set; }
    [JsonPropertyName("tasks")]
    public List<SingleAnsibleTask> Tasks { get; set; }

    /// <summary>
    /// Result keys are host names and each list keeps task order, so the first pair is the earliest
    /// failure; hosts that never failed are absent, and an all-success play gives an empty
    /// dictionary.
    /// </summary>
    public Dictionary<string, List<(string taskname, SingleAnsibleTaskHostResult)> > GetFailedHostDetails()
    {
        var failedHosts = new Dictionary<string, List<(string taskname, SingleAnsibleTaskHostResult)>>();

        foreach (var task in Tasks)
        {
            foreach (var hostEntry in task.Hosts)
            {
                // The null-conditional checks skip a host whose result deserialized as null
                // instead of throwing.
                if (hostEntry.Value?.Failed == true || hostEntry.Value?.Unreachable == true)
                {
                    if (!failedHosts.ContainsKey(hostEntry.Key))
                        failedHosts[hostEntry.Key] = [(task.Task.Name, hostEntry.Value)];
                    else
                        failedHosts[hostEntry.Key].Add((task.Task.Name, hostEntry.Value));
                }
            }
        }
        return failedHosts;
    }
}
