/*
 * Maps a health endpoint whose HTTP status follows the reported health status, with an optional
 * scope query value passed through to the health service.
 */
using MassTransit.AspNetCore.Services;

namespace MassTransit.AspNetCore.Endpoints;

public static class HealthEndpointRouteBuilderExtensions
{
    public static RouteGroupBuilder MapHealthEndpoints(this RouteGroupBuilder group)
    {
        group.MapGet("/health", Health.GetSnapshot);

        return group;
    }


    static class Health
    {
        public static async Task<IResult> GetSnapshot([FromQuery] string? scope, IHealthService health, CancellationToken cancellationToken)
        {
            try
            {
                var response = await health.GetSnapshot(scope, cancellationToken).ConfigureAwait(false);
                // Only "Unhealthy", compared case-insensitively, yields a 503 with the same body;
                // any other status returns 200.
                if (string.Equals(response.Status, "Unhealthy", StringComparison.OrdinalIgnoreCase))
                    return Results.Json(response, statusCode: StatusCodes.Status503ServiceUnavailable);

                return Results.Ok(response);
            }
            catch (ArgumentException exception)
            {
                return Results.BadRequest(exception.Message);
            }
        }
    }
}
