/*
 * Action filter for marked methods that, before the action runs, reads AppConfig from request
 * services and returns a 400 ApiResponse instead of running it when authentication is disabled in
 * advanced settings.
 */
using BrameRix.Helpers;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Options;
using BrameRix.Infrastructure.ResponseHandler;

namespace BrameRix.Infrastructure.Filters;

[AttributeUsage(AttributeTargets.Method)]
public class PreventWhenAuthenticationDisabledAttribute : ActionFilterAttribute
{
    public override void OnActionExecuting(ActionExecutingContext context)
    {
        // Missing AppConfig options make the pattern match fail, so the action then proceeds as
        // usual.
        if (context.HttpContext.RequestServices.GetService(typeof(IOptions<AppConfig>)) is IOptions<AppConfig> appConfig
            && appConfig.Value.AdvancedSettings.DisableAuthentication)
        {
            var apiResponse = new ApiResponse<string>(false, ResponseHandler.ResponseStatus.BadRequest, "This action is not allowed when authentication is disabled.");
            // Setting Result here stops the action from executing.
            context.Result = new BadRequestObjectResult(apiResponse);
        }
    }
}
