/*
 * Action filter that decides, per request, whether an action bound to a cluster may run. It reads
 * the clusterId argument, loads that cluster from the database and answers 404 if it does not
 * exist. Onprem clusters and clusters with no capabilities record always pass. Otherwise the named
 * capability flag decides, and a disabled flag gives a 400 naming the capability. Requests without
 * a long clusterId argument skip the check entirely.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using BrameRix.Data;
using BrameRix.Dtos.ClusterDtos;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;

namespace BrameRix.Infrastructure.Filters;

/// <summary>
/// Ensures that the specified capability is enabled for the cluster in the request.
/// </summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
public class RequireClusterCapabilityAttribute : ActionFilterAttribute
{
  private readonly string _capabilityName;

  public RequireClusterCapabilityAttribute(string capabilityName)
  {
    _capabilityName = capabilityName;
  }

  public override async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
  {
    // Extract clusterId from action arguments (typically a route parameter)
    if (!context.ActionArguments.TryGetValue("clusterId", out var clusterIdObj) || clusterIdObj is not long clusterId)
    {
      // Cluster not found in route, let the controller handle it
      await next();
      return;
    }

    var dbContext = context.HttpContext.RequestServices.GetRequiredService<BrameRixContext>();

    // The cluster is read without change tracking because the filter only inspects it.
    var cluster = await dbContext.Clusters
      .AsNoTracking()
      .FirstOrDefaultAsync(c => c.Id == clusterId);

    if (cluster == null)
    {
      var response = new ApiResponse<string>(false, ResponseStatus.NotFound, "Cluster not found.");
      context.Result = new NotFoundObjectResult(response);
      // Returning without calling next leaves the 404 result as the response.
      return;
    }

    // Onprem clusters always have all the capabilities
    if (cluster.DeploymentType == DeploymentType.Onprem)
    {
      await next();
      return;
    }

    // Check if the capability is enabled
    if (IsCapabilityEnabled(cluster.Capabilities))
    {
      await next();
      return;
    }

    var errorResponse = new ApiResponse<string>(false, ResponseStatus.BadRequest,
      $"The '{_capabilityName}' capability is not enabled for this cluster. Please enable it in cluster settings to use this feature.");
    // No call to next happens on this path, so the action is skipped.
    context.Result = new BadRequestObjectResult(errorResponse);
  }

  private bool IsCapabilityEnabled(ClusterCapabilities? capabilities)
  {
    if (capabilities == null) return true; // If no capabilities are set, assume all are enabled

    // Matching is ordinal and case-sensitive. For example, "healthMonitoring" matches no arm and
    // falls through to the default of true.
    return _capabilityName switch
    {
      "HealthMonitoring" => capabilities.HealthMonitoring,
      "RulesManagement" => capabilities.RulesManagement,
      "ServiceControl" => capabilities.ServiceControl,
      "PackageManagement" => capabilities.PackageManagement,
      "ConfigurationManagement" => capabilities.ConfigurationManagement,
      _ => true // Unknown capability, allow by default
    };
  }
}
