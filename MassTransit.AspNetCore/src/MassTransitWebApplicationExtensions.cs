namespace MassTransit;

using AspNetCore.Endpoints;
using AspNetCore.Middleware;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Rewrite;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Options;


/// <summary>
/// Wires up the dashboard's single-page app, its config script, route rewrites, static files and
/// API; the API group can require authorization.
/// </summary>
public static class MassTransitWebApplicationExtensions
{
    /// <summary>
    /// All API routes share one group under "{basePath}/api", so the authorization rules and the
    /// configure callback apply to every endpoint mapped below.
    /// </summary>
    static void MapMassTransitEndpoints(this IEndpointRouteBuilder builder, MassTransitDashboardOptions options, Action<RouteGroupBuilder>? configure = null, int order = -1000)
    {
        var basePath = options.GetFormattedBasePath();
        // The negative order places these routes ahead of default-order endpoints when matching,
        // and they are left out of API descriptions.
        var api = builder.MapGroup(basePath.TrimEnd('/') + "/api").WithOrder(order).ExcludeFromDescription();

        if (options.RequireAuthorization)
        {
            // A blank policy name falls back to the default authorization policy.
            api = string.IsNullOrWhiteSpace(options.AuthorizationPolicy)
                ? api.RequireAuthorization()
                : api.RequireAuthorization(options.AuthorizationPolicy);
        }

        // Runs after the group-wide authorization but before any endpoints are mapped, so its
        // group conventions also reach them.
        configure?.Invoke(api);

        api.MapBusEndpoints(options.ManagementAuthorizationPolicy);
        api.MapDashboardEndpoints();
        api.MapQueueEndpoints(options.ManagementAuthorizationPolicy);
        api.MapMessageEndpoints(options.ManagementAuthorizationPolicy);
        api.MapMetricsEndpoints();
        api.MapFlowEndpoints();
        api.MapStateMachineEndpoints();
        api.MapHealthEndpoints();
        api.MapJobEndpoints(options.ManagementAuthorizationPolicy);
        api.MapUserEndpoints(options.ManagementAuthorizationPolicy);
    }

    /// <summary>
    /// Adds the MassTransit Dashboard to the application
    /// </summary>
    public static WebApplication UseMassTransitDashboard(this WebApplication app, Action<RouteGroupBuilder>? configure = null)
    {
        var options = app.Services.GetRequiredService<IOptions<MassTransitDashboardOptions>>().Value;

        // The middleware is added before the rewriter and static files, so it sees each request
        // before any rewriting happens.
        app.UseMiddleware<MassTransitDashboardMiddleware>(options);

        var basePath = options.GetFormattedBasePath();
        var routePattern = options.GetRoutePattern();

        // The single-page app reads this script to learn the prefix it is mounted under. It is
        // mapped at the site root, not under the base path.
        app.MapGet(".well-known/masstransit-dashboard-config.js", () => Results.Content($$"""
            globalThis.massTransitConfig = {
                prefix: "{{basePath}}"
            }
            """, "text/javascript")).ExcludeFromDescription();



        var redirectOptions = new RewriteOptions()

            // Make sure /dashboard/index.html redirects to /dashboard/ and doesn't throw a 404
            .AddRedirect($"^{routePattern}$", $"{basePath}/")
            .AddRedirect($"^{routePattern}/index\\.html$", $"{basePath}/");

        // Client-side routes of the single-page app. An entry here is needed for a deep link to
        // load instead of returning 404.
        var routes = new[]
        {
            "",
            "/",
            "/bus",
            "/sources",
            "/queues",
            "/subscriptions",
            "/messages",
            "/fault-inbox",
            "/jobs",
            "/metrics",
            "/flow",
            "/topology-graph",
            "/state-machines",
            "/health"
        };

        //Rewrite all dashboard routes to index.html so they can be handled by the SPA and don't throw a 404
        redirectOptions = routes
            .Skip(1) //We don't need to rewrite the prefix
            .Aggregate(
                redirectOptions,
                (opt, route) =>
                    opt.AddRewrite($"^{routePattern}{route}$",
                        $"{basePath}/index.html",
                        true)
            );

        // The rewriter must come before the static file middleware so that the rewritten path to
        // index.html is the one it serves.
        app.UseRewriter(redirectOptions);

        // Files come from "masstransit-wwwroot" next to the application binaries and are served
        // under the base path; the root "/" is an empty request path, which may not end in a slash.
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "masstransit-wwwroot")),
            RequestPath = basePath.TrimEnd('/')
        });

        app.MapMassTransitEndpoints(options, configure);

        return app;
    }

    /// <summary>
    ///     Adds MassTransit's bus outbox middleware to the application pipeline.
    ///     This ensures bus outbox contexts are properly flushed or disposed at the end of each request.
    /// </summary>
    /// <param name="app">The application builder</param>
    /// <returns>The application builder for chaining</returns>
    public static IApplicationBuilder UseBusOutbox(
        this IApplicationBuilder app)
    {
        return app.UseMiddleware<BusOutboxMiddleware>();
    }
}
