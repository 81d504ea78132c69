/*
 * Common base for dashboard telemetry events, naming the bus and endpoint.
 */
namespace MassTransit.AspNetCore.Services;

public abstract record DashboardTelemetryEvent(string BusName, string EndpointName);
