/*
 * Registers HTTP routes under a route group for a named bus's queues, sources, subscriptions and
 * topology graph, plus a POST route that purges a queue. Each handler takes route and query
 * values, lets ASP.NET Core supply IQueueService and the request's CancellationToken, forwards
 * them to the matching service method and wraps the result in an IResult. List handlers default to
 * page 1 with 20 items per page, and single-item lookups return 404 when the service returns null.
 */
using MassTransit.AspNetCore.Contracts;
using MassTransit.AspNetCore.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using System.Diagnostics.CodeAnalysis;


namespace MassTransit.AspNetCore.Endpoints;

[SuppressMessage("SonarAnalyzer.CSharp", "S1192:String duplicates", Justification = "Endpoint mapping uses explicit route templates for readability.")]
public static class QueueEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Adds routes to the given group and returns that same group so calls can be chained; the
    /// policy string is used only for the purge route.
    /// </summary>
    public static RouteGroupBuilder MapQueueEndpoints(this RouteGroupBuilder group, string managementAuthorizationPolicy)
    {
        // The {busName:required} constraint means every route here matches only with a bus name
        // segment, which each handler passes on to the service.
        group.MapGet("/buses/{busName:required}/queues", Queues.GetQueues);
        group.MapGet("/buses/{busName:required}/queues/{queueName}", Queues.GetQueue);

        group.MapGet("/buses/{busName:required}/sources", Sources.GetSources);
        group.MapGet("/buses/{busName:required}/sources/{sourceName}", Sources.GetSource);

        group.MapGet("/buses/{busName:required}/subscriptions", Subscriptions.GetSubscriptions);
        // Lists the subscriptions of one queue, separate from the bus-wide list above that filters
        // by source and subscription name.
        group.MapGet("/buses/{busName:required}/queues/{queueName}/subscriptions", Subscriptions.GetQueueSubscriptions);

        group.MapGet("/buses/{busName:required}/topology/graph", Topology.GetTopologyGraph);

        // Purging is the only route here that changes state, so it alone calls
        // RequireManagementAuthorization; the reads stay open to whatever the group itself
        // requires.
        group.MapPost("/buses/{busName:required}/queues/{queueName}/purge", Queues.PurgeQueue)
            .RequireManagementAuthorization(managementAuthorizationPolicy);

        return group;
    }

    /// <summary>
    /// Handler classes are nested without an access modifier, so they are private and reached only
    /// through the routes mapped above.
    /// </summary>
    static class Queues
    {
        /// <summary>
        /// busName binds from the route, page and pageSize from the query string, IQueueService
        /// from the service container and the token from the request.
        /// </summary>
        public static async Task<IResult> GetQueues(string busName, [FromQuery] int? page, [FromQuery] int? pageSize, IQueueService queueService,
            CancellationToken cancellationToken)
        {
            // A missing page or pageSize falls back to 1 and 20, e.g. "?page=3" asks for page 3
            // with 20 items; values are passed on unchanged, so zero or negative numbers reach the
            // service as given.
            var pageValue = page ?? 1;
            var pageSizeValue = pageSize ?? 20;

            // Whatever the service returns goes back as a 200 body, with no null check on list
            // results.
            var results = await queueService.GetQueues(pageValue, pageSizeValue, busName, cancellationToken).ConfigureAwait(false);

            return Results.Ok(results);
        }

        public static async Task<IResult> GetQueue(string busName, string queueName, IQueueService queueService, CancellationToken cancellationToken)
        {
            var queue = await queueService.GetQueue(queueName, busName, cancellationToken).ConfigureAwait(false);
            // A null result becomes 404 with the requested queue name as the body, so the client
            // sees which name was not found.
            if (queue == null)
                return Results.NotFound(queueName);

            return Results.Ok(queue);
        }

        /// <summary>
        /// queueType is optional and passed through as-is, null when absent from the query string.
        /// </summary>
        public static async Task<IResult> PurgeQueue(string busName, string queueName, [FromQuery] string? queueType, IQueueService queueService,
            CancellationToken cancellationToken)
        {
            var purged = await queueService.PurgeQueue(queueName, queueType, busName, cancellationToken).ConfigureAwait(false);
            // Reports Success true whenever the service returns, since an exception from the
            // service propagates instead of producing a failure body. A positive count gives e.g.
            // "Purged 5 messages" for 5, while zero or a negative count gives "Queue purged".
            return Results.Ok(new PurgeResponse { Success = true, PurgedCount = purged, Message = purged > 0 ? $"Purged {purged} messages" : "Queue purged" });
        }
    }

    /// <summary>
    /// Mirrors the queue handlers for sources, with the same paging defaults and 404 on a null
    /// lookup.
    /// </summary>
    static class Sources
    {
        public static async Task<IResult> GetSources(string busName, [FromQuery] int? page, [FromQuery] int? pageSize, IQueueService queueService,
            CancellationToken cancellationToken)
        {
            var pageValue = page ?? 1;
            var pageSizeValue = pageSize ?? 20;

            var results = await queueService.GetSources(pageValue, pageSizeValue, busName, cancellationToken).ConfigureAwait(false);

            return Results.Ok(results);
        }

        public static async Task<IResult> GetSource(string busName, string sourceName, IQueueService queueService, CancellationToken cancellationToken)
        {
            var source = await queueService.GetSource(sourceName, busName, cancellationToken).ConfigureAwait(false);
            // The 404 body is the requested source name.
            if (source == null)
                return Results.NotFound(sourceName);

            return Results.Ok(source);
        }
    }

    static class Subscriptions
    {
        /// <summary>
        /// sourceName and subscriptionName are optional query filters passed to the service
        /// unchanged, null when omitted.
        /// </summary>
        public static async Task<IResult> GetSubscriptions(string busName, [FromQuery] string? sourceName, [FromQuery] string? subscriptionName,
            [FromQuery] int? page, [FromQuery] int? pageSize, IQueueService queueService, CancellationToken cancellationToken)
        {
            var pageValue = page ?? 1;
            var pageSizeValue = pageSize ?? 20;

            var results = await queueService.GetSubscriptions(sourceName, subscriptionName, pageValue, pageSizeValue, busName, cancellationToken).ConfigureAwait(false);

            return Results.Ok(results);
        }

        /// <summary>
        /// queueName comes from the route path rather than the query, scoping the list to one
        /// queue.
        /// </summary>
        public static async Task<IResult> GetQueueSubscriptions(string busName, string queueName, [FromQuery] int? page, [FromQuery] int? pageSize,
            IQueueService queueService, CancellationToken cancellationToken)
        {
            var pageValue = page ?? 1;
            var pageSizeValue = pageSize ?? 20;

            var results = await queueService.GetQueueSubscriptions(queueName, pageValue, pageSizeValue, busName, cancellationToken).ConfigureAwait(false);

            return Results.Ok(results);
        }
    }

    static class Topology
    {
        /// <summary>
        /// Takes no paging, so the whole graph comes back in one 200 response.
        /// </summary>
        public static async Task<IResult> GetTopologyGraph(string busName, IQueueService queueService, CancellationToken cancellationToken)
        {
            var result = await queueService.GetTopologyGraph(busName, cancellationToken).ConfigureAwait(false);

            return Results.Ok(result);
        }
    }
}
