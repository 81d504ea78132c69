/*
 * Registers HTTP routes that describe message buses and their receive endpoints, plus two POST
 * routes that start or stop a receive endpoint. The handlers in Bus look a bus up by exact name in
 * IBusMetadataExplorer and wrap its metadata in BusModel or EndpointModel, answering 404 with the
 * missing name when nothing matches. The handlers in EndpointControl pass the unescaped endpoint
 * name to IQueueService and turn its result or its exceptions into HTTP responses. All routes are
 * relative to the group the caller passes in, and that same group is returned for chaining.
 */
using MassTransit.AspNetCore.Contracts;
using MassTransit.AspNetCore.Models;
using MassTransit.AspNetCore.Services;
using MassTransit.Metadata;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Options;


namespace MassTransit.AspNetCore.Endpoints;

/// <summary>
/// Extensions for <see cref="IEndpointRouteBuilder"/>.
/// </summary>
public static class BusEndpointRouteBuilderExtensions
{
    public static RouteGroupBuilder MapBusEndpoints(this RouteGroupBuilder group, string? managementAuthorizationPolicy)
    {
        group.MapGet("/buses", Bus.GetBuses);
        group.MapGet("/buses/{busName:required}", Bus.GetBusByName);
        group.MapGet("/buses/{busName:required}/endpoints", Bus.GetEndpoints);
        group.MapGet("/buses/{busName:required}/endpoints/{endpointName:required}",
            Bus.GetEndpointByName);

        // Only the two state-changing routes are chained with RequireManagementAuthorization using
        // the given policy; the four GET routes above carry no such requirement here.
        group.MapPost("/buses/{busName:required}/endpoints/{endpointName:required}/start",
            EndpointControl.StartEndpoint)
            .RequireManagementAuthorization(managementAuthorizationPolicy);

        group.MapPost("/buses/{busName:required}/endpoints/{endpointName:required}/stop",
            EndpointControl.StopEndpoint)
            .RequireManagementAuthorization(managementAuthorizationPolicy);

        return group;
    }

    static class Bus
    {
        public static Task<IResult> GetBusByName(
            IBusMetadataExplorer explorer,
            string busName,
            IOptions<MassTransitDashboardOptions> options,
            CancellationToken cancellationToken)
        {
            // The work runs synchronously, and the try/catch turns any exception into a faulted
            // task instead of throwing from the delegate.
            try
            {
                var bus = explorer.Buses.FirstOrDefault(x => x.BusName == busName);
                if (bus is not null)
                {
                    // The dashboard option flags are written onto the bus metadata's Capabilities
                    // before it is wrapped.
                    bus.Capabilities.Metrics = options.Value.Metrics.Enabled;
                    bus.Capabilities.Flow = options.Value.Flow.Enabled;
                }

                // The single-bus lookup builds BusModel with true, while the list route passes
                // false.
                var model = bus is not null ? new BusModel(bus, true) : null;
                if (model is not null)
                    return Task.FromResult(Results.Ok(model));

                return Task.FromResult(Results.NotFound(busName));
            }
            catch (Exception ex)
            {
                return Task.FromException<IResult>(ex);
            }
        }

        public static Task<IResult> GetBuses(
            IBusMetadataExplorer explorer,
            IOptions<MassTransitDashboardOptions> options,
            CancellationToken cancellationToken = default)
        {
            try
            {
                // Every bus gets the same flag stamping as in GetBusByName, and ToList runs the
                // projection inside the try, so errors surface as a faulted task.
                var buses = explorer.Buses
                    .Select(x =>
                    {
                        x.Capabilities.Metrics = options.Value.Metrics.Enabled;
                        x.Capabilities.Flow = options.Value.Flow.Enabled;
                        return new BusModel(x, false);
                    })
                    .ToList();

                return Task.FromResult(Results.Ok(buses));
            }
            catch (Exception ex)
            {
                return Task.FromException<IResult>(ex);
            }
        }

        public static IResult GetEndpoints(IBusMetadataExplorer explorer, string busName)
        {
            // Bus names are compared with ordinal, case-sensitive string equality, so "Orders"
            // does not match "orders".
            var bus = explorer.Buses.FirstOrDefault(x => x.BusName == busName);
            if (bus is not null)
                return Results.Ok(bus.Endpoints.Select(x => new EndpointModel(x)).ToList());

            return Results.NotFound(busName);
        }

        public static IResult GetEndpointByName(IBusMetadataExplorer explorer, string busName, string endpointName)
        {
            var bus = explorer.Buses.FirstOrDefault(x => x.BusName == busName);
            if (bus is null)
                return Results.NotFound(busName);

            // The route value is unescaped before comparing, so a segment of "a%3Ab" matches an
            // endpoint named "a:b". An unknown bus and an unknown endpoint both give 404, told
            // apart by which name is in the body.
            var endpoint = bus.Endpoints.FirstOrDefault(x => x.Name == Uri.UnescapeDataString(endpointName));
            if (endpoint is not null)
                return Results.Ok(new EndpointModel(endpoint));

            return Results.NotFound(endpointName);
        }
    }

    static class EndpointControl
    {
        public static async Task<IResult> StartEndpoint(string busName, string endpointName, IQueueService queueService,
            CancellationToken cancellationToken)
        {
            try
            {
                // StartReceiveEndpoint returns false when the endpoint was already running. Both
                // cases answer 200 with IsStarted true and differ only in Message. A
                // KeyNotFoundException maps to 404 and an InvalidOperationException to 400, each
                // carrying the exception message; any other exception propagates.
                var started = await queueService.StartReceiveEndpoint(busName, Uri.UnescapeDataString(endpointName), cancellationToken)
                    .ConfigureAwait(false);

                return Results.Ok(new EndpointControlResponse
                {
                    Success = true,
                    IsStarted = true,
                    Message = started ? "Receive endpoint started" : "Receive endpoint already started"
                });
            }
            catch (KeyNotFoundException ex)
            {
                return Results.NotFound(ex.Message);
            }
            catch (InvalidOperationException ex)
            {
                return Results.BadRequest(ex.Message);
            }
        }

        public static async Task<IResult> StopEndpoint(string busName, string endpointName, IQueueService queueService,
            CancellationToken cancellationToken)
        {
            try
            {
                // This mirrors StartEndpoint: false means the endpoint was already stopped, and
                // the response is still 200 with IsStarted false.
                var stopped = await queueService.StopReceiveEndpoint(busName, Uri.UnescapeDataString(endpointName), cancellationToken)
                    .ConfigureAwait(false);

                return Results.Ok(new EndpointControlResponse
                {
                    Success = true,
                    IsStarted = false,
                    Message = stopped ? "Receive endpoint stopped" : "Receive endpoint already stopped"
                });
            }
            catch (KeyNotFoundException ex)
            {
                return Results.NotFound(ex.Message);
            }
            catch (InvalidOperationException ex)
            {
                return Results.BadRequest(ex.Message);
            }
        }
    }
}
