/*
 * Sink contract: TryWrite offers a telemetry event and returns a bool, and DroppedEvents exposes a
 * long count.
 */
namespace MassTransit.AspNetCore.Services
{
    public interface IDashboardTelemetrySink
    {
        long DroppedEvents { get; }

        bool TryWrite(DashboardTelemetryEvent telemetryEvent);
    }
}
