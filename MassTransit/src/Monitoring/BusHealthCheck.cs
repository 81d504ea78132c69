/*
 * Reports bus health from the metadata explorer. Every endpoint of every bus becomes an entry
 * keyed by its name, and the number of started entries then decides the result.
 */
namespace MassTransit.Monitoring;

using System.Collections.Generic;
using Metadata;
using Microsoft.Extensions.Diagnostics.HealthChecks;


/// <summary>
/// Healthy when every receive endpoint is started, degraded when some are stopped, unhealthy when none
/// is started. The data holds each endpoint's state under "Endpoints".
/// </summary>
public class BusHealthCheck :
    IHealthCheck
{
    readonly IBusMetadataExplorer _explorer;

    public BusHealthCheck(IBusMetadataExplorer explorer)
    {
        _explorer = explorer;
    }

    public Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = default)
    {
        var endpoints = new EndpointDictionary();
        // Names compare without regard to case, so endpoints whose names differ only by case, or
        // that repeat across buses, overwrite one another and count once.
        foreach (var endpoint in _explorer.Buses.SelectMany(x => x.Endpoints))
        {
            endpoints[endpoint.Name] = endpoint.IsStarted
                ? new EndpointHealthResult(HealthStatus.Healthy.ToString(), "Ready")
                : new EndpointHealthResult(HealthStatus.Unhealthy.ToString(), "Not started");
        }

        var data = new Dictionary<string, object> { ["Endpoints"] = endpoints };
        // The dictionary stores statuses as text, so the count compares against the text of
        // Healthy.
        var started = endpoints.Values.Count(x => x.Status == HealthStatus.Healthy.ToString());

        // With 3 entries and 2 started, started is 2 and not equal to 3, so the result is degraded
        // and lists the stopped name. With no endpoints at all, started is 0, so the result is
        // unhealthy.
        var result = started > 0 && started == endpoints.Count
            ? HealthCheckResult.Healthy("Ready", data)
            : started > 0
                ? HealthCheckResult.Degraded($"Not ready: {string.Join(", ", endpoints.Where(x => x.Value.Status != HealthStatus.Healthy.ToString()).Select(x => x.Key))}",
                    data: data)
                : HealthCheckResult.Unhealthy("Not ready: no receive endpoint is started", data: data);

        return Task.FromResult(result);
    }


    public class EndpointDictionary :
        Dictionary<string, EndpointHealthResult>
    {
        public EndpointDictionary()
            : base(StringComparer.OrdinalIgnoreCase)
        {
        }
    }


    /// <summary>
    /// Status holds the name of a HealthStatus value as text.
    /// </summary>
    public record EndpointHealthResult(string? Status, string? Description);
}
