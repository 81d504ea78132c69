/*
 * Signals a fault on a bus endpoint, which the telemetry processor counts.
 */
namespace MassTransit.AspNetCore.Services;

public record FaultTelemetryEvent(string BusName, string EndpointName) : DashboardTelemetryEvent(BusName, EndpointName);
