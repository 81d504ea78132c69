/*
 * Exposes a /me route that reports whether the caller is authenticated, whether they satisfy the
 * management authorization policy, and for signed-in users a display name and email taken from
 * their claims. An empty or whitespace policy grants management permission to every caller;
 * otherwise IAuthorizationService evaluates the policy against the current principal.
 */
using System.Security.Claims;
using MassTransit.AspNetCore.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;


namespace MassTransit.AspNetCore.Endpoints;

public static class UserEndpointRouteBuilderExtensions
{
    public static RouteGroupBuilder MapUserEndpoints(this RouteGroupBuilder group, string managementAuthorizationPolicy)
    {
        // The cast to Func selects the plain delegate overload and lets the lambda capture the
        // policy string, which route binding could not supply to the handler.
        group.MapGet("/me", (Func<HttpContext, Task<IResult>>)(context => GetCurrentUser(context, managementAuthorizationPolicy)));

        return group;
    }

    static async Task<IResult> GetCurrentUser(HttpContext context, string managementAuthorizationPolicy)
    {
        var principal = context.User;
        // A principal with no identity counts as unauthenticated.
        var isAuthenticated = principal.Identity?.IsAuthenticated ?? false;

        var hasManagementPermission = string.IsNullOrWhiteSpace(managementAuthorizationPolicy);

        // The policy is evaluated before the authentication check, so anonymous callers also get a
        // CanManage value, true when the policy admits them.
        if (!hasManagementPermission)
        {
            // Resolved per request from RequestServices; GetRequiredService throws if no
            // IAuthorizationService is registered.
            var authorizationService = context.RequestServices.GetRequiredService<IAuthorizationService>();
            var result = await authorizationService.AuthorizeAsync(principal, managementAuthorizationPolicy).ConfigureAwait(false);

            hasManagementPermission = result.Succeeded;
        }

        if (!isAuthenticated)
        {
            // Keep a stable shape for anonymous users so SPA can hide management actions.
            return Results.Ok(new CurrentUserModel
            {
                IsAuthenticated = false,
                CanManage = hasManagementPermission
            });
        }

        // Tries the standard email claim type first, then a plain "email" claim, and stays null if
        // neither exists.
        var email = principal.FindFirst(ClaimTypes.Email)?.Value
                    ?? principal.FindFirst("email")?.Value;

        // Falls back through the identity name, the standard name claim, "preferred_username",
        // "name", the email, then the first claim value of any type; e.g. a principal with only an
        // email claim gets that email as its name. It stays null only when every step is null.
        var name = principal.Identity?.Name
                   ?? principal.FindFirst(ClaimTypes.Name)?.Value
                   ?? principal.FindFirst("preferred_username")?.Value
                   ?? principal.FindFirst("name")?.Value
                   ?? email
                   ?? principal.Claims.Select(x => x.Value).FirstOrDefault();

        return Results.Ok(new CurrentUserModel
        {
            IsAuthenticated = true,
            CanManage = hasManagementPermission,
            Name = name,
            Email = email
        });
    }
}
