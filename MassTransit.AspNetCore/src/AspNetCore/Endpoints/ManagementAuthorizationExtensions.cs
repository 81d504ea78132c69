/*
 * Adds an authorization policy to a route only when a non-blank policy name is given, and returns
 * the builder for chaining.
 */
namespace MassTransit.AspNetCore.Endpoints;

static class ManagementAuthorizationExtensions
{
    public static RouteHandlerBuilder RequireManagementAuthorization(this RouteHandlerBuilder builder, string? policy)
    {
        if (!string.IsNullOrWhiteSpace(policy))
            builder.RequireAuthorization(policy);

        return builder;
    }
}
