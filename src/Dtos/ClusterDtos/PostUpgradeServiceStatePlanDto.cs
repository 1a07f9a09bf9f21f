/*
 * Lists which hosts to start and which to stop once an upgrade finishes, each list with an
 * optional settings string.
 */
using System.Collections.Generic;
using BrameRix.Models;

namespace BrameRix.Dtos.ClusterDtos;

public class PostUpgradeServiceStatePlanDto
{
    public List<Host> HostsToStart { get; set; } = new();
    public List<Host> HostsToStop { get; set; } = new();

    public string? HostsToStartSpecificSettings { get; set; }
    public string? HostsToStopSpecificSettings { get; set; }

    /// <summary>
    /// True only when both lists are empty; the settings strings are not considered.
    /// </summary>
    public bool IsEmpty => HostsToStart.Count == 0 && HostsToStop.Count == 0;
}
