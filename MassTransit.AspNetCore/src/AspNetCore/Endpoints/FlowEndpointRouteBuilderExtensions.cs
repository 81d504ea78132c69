/*
 * Exposes a bus's message flow in two ways: a one-shot JSON snapshot that can take maxEdges and
 * maxNodes query values, and a server-sent event stream written straight to the response. Both
 * return 404 while the flow service is disabled.
 */
using MassTransit.AspNetCore.Services;

namespace MassTransit.AspNetCore.Endpoints;

public static class FlowEndpointRouteBuilderExtensions
{
    public static RouteGroupBuilder MapFlowEndpoints(this RouteGroupBuilder group)
    {
        group.MapGet("/buses/{busName:required}/flow", Flow.GetSnapshot);
        group.MapGet("/buses/{busName:required}/flow/stream", Flow.StreamSnapshot);

        return group;
    }


    static class Flow
    {
        public static IResult GetSnapshot(string busName, [FromQuery] int? maxEdges, [FromQuery] int? maxNodes, IFlowService flow)
        {
            if (!flow.Enabled)
                return Results.NotFound("Flow is disabled");

            try
            {
                var response = flow.GetSnapshot(busName, maxEdges, maxNodes);

                return Results.Ok(response);
            }
            catch (ArgumentException exception)
            {
                return Results.BadRequest(exception.Message);
            }
        }

        public static async Task<IResult> StreamSnapshot(string busName,
            HttpContext context,
            IFlowService flow,
            IHostApplicationLifetime hostApplicationLifetime,
            CancellationToken cancellationToken)
        {
            if (!flow.Enabled)
                return Results.NotFound("Flow is disabled");

            // The stream stops when the handler token fires, the client disconnects or the
            // application begins stopping, so an open stream does not outlive the host.
            using var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource([
                cancellationToken,
                context.RequestAborted,
                hostApplicationLifetime.ApplicationStopping]);

            try
            {
                await flow.WriteSseStream(busName, context.Response, linkedTokenSource.Token).ConfigureAwait(false);

                return Results.Empty;
            }
            catch (OperationCanceledException)
            {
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
