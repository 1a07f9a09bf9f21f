/*
 * Action filter for marked methods that, before the action runs, looks up AppConfig from request
 * services and replaces the result with a 400 ApiResponse when demo mode is on.
 */
using BrameRix.Helpers;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Options;
using BrameRix.Infrastructure.ResponseHandler;

namespace BrameRix.Infrastructure.Filters;

[AttributeUsage(AttributeTargets.Method)]
public class PreventInDemoModeAttribute : ActionFilterAttribute
{
    public override void OnActionExecuting(ActionExecutingContext context)
    {
        // If AppConfig options are not registered, the pattern match fails and the action runs
        // normally.
        if (context.HttpContext.RequestServices.GetService(typeof(IOptions<AppConfig>)) is IOptions<AppConfig> appConfig
            && appConfig.Value.DemoModeEnabled)
        {
            var apiResponse = new ApiResponse<string>(false, ResponseHandler.ResponseStatus.BadRequest, "This action is not allowed in this Demo Instance.");
            // Assigning Result short-circuits the pipeline, so the action body never executes.
            context.Result = new BadRequestObjectResult(apiResponse);
        }
    }
}
