using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace FenleVia.Authentication;

/// <summary>
/// Lets through only a caller whose AccessLevel claim (set by the DataHub scheme) is one of the
/// given levels: 401 without an authenticated caller, 403 with another level.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
public class RequireAccessLevelAttribute : Attribute, IAuthorizationFilter
{
    public RequireAccessLevelAttribute(params string[] accessLevels)
    {
        AccessLevels = accessLevels;
    }

    public string[] AccessLevels { get; }

    public void OnAuthorization(AuthorizationFilterContext context)
    {
        var user = context.HttpContext.User;
        if (user.Identity?.IsAuthenticated != true)
        {
            context.Result = new UnauthorizedResult();
            return;
        }

        string? accessLevel = user.FindFirst(DataHubAuthenticationHandler.AccessLevelClaim)?.Value;
        if (accessLevel == null || !AccessLevels.Contains(accessLevel))
            context.Result = new StatusCodeResult(StatusCodes.Status403Forbidden);
    }
}
