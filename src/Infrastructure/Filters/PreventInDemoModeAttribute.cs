/*
 * Action filter that stops the annotated action with a 400 response when the app runs in demo
 * mode.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Options;
using BrameRix.Helpers;
using BrameRix.Infrastructure.ResponseHandler;

namespace BrameRix.Infrastructure.Filters;

[AttributeUsage(AttributeTargets.Method)]
public class PreventInDemoModeAttribute : ActionFilterAttribute
{
  public override void OnActionExecuting(ActionExecutingContext context)
  {
    // If the options cannot be resolved from the request services, the pattern match fails and the
    // action runs.
    if (context.HttpContext.RequestServices.GetService(typeof(IOptions<AppConfig>)) is IOptions<AppConfig> appConfig &&
        appConfig.Value.DemoModeEnabled)
    {
      var response = new ApiResponse<string>(false, ResponseStatus.BadRequest,
        "This action is not allowed in this Demo Instance.");
      // Assigning a Result here short-circuits the pipeline, so the action body never executes.
      context.Result = new BadRequestObjectResult(response);
    }
  }
}
