/*
 * Action filter that rejects the annotated action with a 400 response when the configuration
 * disables authentication. Otherwise the action runs unchanged.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Options;
using BrameRix.Helpers;
using BrameRix.Infrastructure.ResponseHandler;

namespace BrameRix.Infrastructure.Filters;

[AttributeUsage(AttributeTargets.Method)]
public class PreventWhenAuthenticationDisabledAttribute : ActionFilterAttribute
{
  public override void OnActionExecuting(ActionExecutingContext context)
  {
    // When the options are not resolvable, the check is skipped and the action proceeds.
    if (context.HttpContext.RequestServices.GetService(typeof(IOptions<AppConfig>)) is IOptions<AppConfig> appConfig &&
        appConfig.Value.AdvancedSettings.DisableAuthentication)
    {
      var response = new ApiResponse<string>(false, ResponseStatus.BadRequest,
        "This action is not allowed when authentication is disabled.");
      context.Result = new BadRequestObjectResult(response);
    }
  }
}
