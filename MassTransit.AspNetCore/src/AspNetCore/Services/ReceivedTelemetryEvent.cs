/*
 * Dashboard telemetry event carrying only the bus and endpoint names.
 */
namespace MassTransit.AspNetCore.Services;

public record ReceivedTelemetryEvent(string BusName, string EndpointName)
    : DashboardTelemetryEvent(BusName, EndpointName);
