/*
 * Maps two GET routes that list a bus's state machines and return one state machine's graph,
 * calling IStateMachineGraphService synchronously with no cancellation token. Service exceptions
 * become HTTP results with the exception message as the body: ArgumentException maps to 400,
 * KeyNotFoundException to 404, and on the graph route InvalidOperationException also maps to 400.
 */
using MassTransit.AspNetCore.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using System.Diagnostics.CodeAnalysis;


namespace MassTransit.AspNetCore.Endpoints;

[SuppressMessage("SonarAnalyzer.CSharp", "S1192:String duplicates", Justification = "Endpoint mapping uses explicit route templates for readability.")]
public static class StateMachineEndpointRouteBuilderExtensions
{
    public static RouteGroupBuilder MapStateMachineEndpoints(this RouteGroupBuilder group)
    {
        group.MapGet("/buses/{busName:required}/state-machines", StateMachines.GetStateMachines);
        group.MapGet("/buses/{busName:required}/state-machines/{stateMachineId:required}/graph", StateMachines.GetGraph);

        return group;
    }

    static class StateMachines
    {
        /// <summary>
        /// Returns IResult directly rather than a Task, because the service calls here are
        /// synchronous.
        /// </summary>
        public static IResult GetStateMachines(string busName, IStateMachineGraphService stateMachineGraphService)
        {
            try
            {
                var result = stateMachineGraphService.GetStateMachines(busName);

                return Results.Ok(result);
            }
            catch (ArgumentException ex)
            {
                // Catching ArgumentException also catches its subclasses such as
                // ArgumentNullException and ArgumentOutOfRangeException, so any of them yields
                // 400.
                return Results.BadRequest(ex.Message);
            }
            catch (KeyNotFoundException ex)
            {
                // Exceptions of other types are not caught and propagate to the ASP.NET Core
                // pipeline.
                return Results.NotFound(ex.Message);
            }
        }

        /// <summary>
        /// Both busName and stateMachineId come from route segments, which the route template marks
        /// as required.
        /// </summary>
        public static IResult GetGraph(string busName, string stateMachineId, IStateMachineGraphService stateMachineGraphService)
        {
            try
            {
                var result = stateMachineGraphService.GetStateMachineGraph(busName, stateMachineId);

                return Results.Ok(result);
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(ex.Message);
            }
            catch (KeyNotFoundException ex)
            {
                return Results.NotFound(ex.Message);
            }
            catch (InvalidOperationException ex)
            {
                // Only this handler catches InvalidOperationException; in GetStateMachines it
                // propagates like any other uncaught exception.
                return Results.BadRequest(ex.Message);
            }
        }
    }
}
