/*
 * Exposes per-bus metrics from IMetricsService as two GET routes on a route group. One returns a
 * single snapshot; the other streams snapshots as server-sent events until the request, the
 * handler token or host shutdown cancels it. Both return 404 when the service reports metrics as
 * disabled.
 */
namespace MassTransit.AspNetCore.Endpoints
{
    using System;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Builder;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Routing;
    using Microsoft.Extensions.Hosting;
    using Services;


    public static class MetricsEndpointRouteBuilderExtensions
    {
        public static RouteGroupBuilder MapMetricsEndpoints(this RouteGroupBuilder group)
        {
            group.MapGet("/buses/{busName:required}/metrics", Metrics.GetSnapshot);
            group.MapGet("/buses/{busName:required}/metrics/stream", Metrics.StreamSnapshot);

            return group;
        }

        static class Metrics
        {
            public static IResult GetSnapshot(string busName, [FromQuery] int? windowSeconds, [FromQuery] int? endpointLimit,
                IMetricsService metrics)
            {
                if (!metrics.Enabled)
                    return Results.NotFound("Metrics are disabled");

                try
                {
                    // When the endpointLimit query value is omitted it defaults to 25, while a
                    // missing windowSeconds is passed on as null.
                    var snapshot = metrics.GetSnapshot(busName, windowSeconds, endpointLimit ?? 25);

                    return Results.Ok(snapshot);
                }
                catch (ArgumentException exception)
                {
                    // An ArgumentException from the service becomes a 400 response carrying its
                    // message.
                    return Results.BadRequest(exception.Message);
                }
            }

            public static async Task<IResult> StreamSnapshot(string busName, HttpContext context, IMetricsService metrics,
                IHostApplicationLifetime hostApplicationLifetime, CancellationToken cancellationToken)
            {
                if (!metrics.Enabled)
                    return Results.NotFound("Metrics are disabled");

                // Linking the three tokens ends the stream on whichever fires first, such as a
                // client disconnect or the application stopping.
                using var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, context.RequestAborted,
                    hostApplicationLifetime.ApplicationStopping);

                try
                {
                    await metrics.WriteSseStream(busName, context.Response, linkedTokenSource.Token).ConfigureAwait(false);

                    // The stream writes to context.Response directly, so an empty result adds
                    // nothing more.
                    return Results.Empty;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation, disposal and IO errors here end the stream quietly with an
                    // empty result.
                    return Results.Empty;
                }
                catch (ObjectDisposedException)
                {
                    return Results.Empty;
                }
                catch (IOException)
                {
                    return Results.Empty;
                }
            }
        }
    }
}
