/*
 * Guards dashboard requests when RequireAuthorization is set. An unauthenticated user gets a
 * challenge, and when a policy is named, the user must satisfy it or gets a forbid. Requests
 * outside the dashboard, and every request when authorization is not required, go straight to the
 * next middleware.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace MassTransit.AspNetCore.Middleware;

public class MassTransitDashboardMiddleware
{
    const string ConfigPath = "/.well-known/masstransit-dashboard-config.js";

    readonly string? _authorizationPolicy;
    readonly string _basePath;
    readonly RequestDelegate _next;
    readonly bool _requireAuthorization;

    /// <summary>
    /// Options are copied into fields once, at construction.
    /// </summary>
    public MassTransitDashboardMiddleware(RequestDelegate next, MassTransitDashboardOptions options)
    {
        _next = next;
        _requireAuthorization = options.RequireAuthorization;
        _authorizationPolicy = options.AuthorizationPolicy;
        _basePath = options.GetFormattedBasePath();
    }

    public async Task InvokeAsync(HttpContext context)
    {
        if (_requireAuthorization)
        {
            var requestPath = context.Request.Path;
            if (IsDashboardRequest(requestPath))
            {
                if (context.User.Identity?.IsAuthenticated != true)
                {
                    await context.ChallengeAsync().ConfigureAwait(false);
                    return;
                }

                if (!string.IsNullOrWhiteSpace(_authorizationPolicy))
                {
                    var authorizationService = context.RequestServices.GetService<IAuthorizationService>();
                    // Without a registered IAuthorizationService the policy cannot be evaluated,
                    // so the request ends with status 500 instead of reaching the dashboard.
                    if (authorizationService == null)
                    {
                        context.Response.StatusCode = StatusCodes.Status500InternalServerError;
                        return;
                    }

                    var authorizationResult = await authorizationService.AuthorizeAsync(context.User, _authorizationPolicy).ConfigureAwait(false);
                    if (!authorizationResult.Succeeded)
                    {
                        await context.ForbidAsync().ConfigureAwait(false);
                        return;
                    }
                }
            }
        }

        await _next(context);
    }

    bool IsDashboardRequest(PathString path)
    {
        // StartsWithSegments matches whole segments, so with a base path of "/dashboard", both
        // "/dashboard" and "/dashboard/buses" count but "/dashboards" does not. The config script
        // path is guarded as well.
        return path.StartsWithSegments(_basePath)
            || path.Equals(ConfigPath);
    }
}
