namespace MassTransit
{
    /// Configures the dashboard's decoupled telemetry pipeline. The IEndpointMetricsObserver
    /// and IBusOutboxObserver hot path only writes to a bounded channel; a background
    /// processor normalizes and fans events out to the bounded flow and metrics
    /// services. When the channel is full events are dropped rather than blocking or
    /// interfering with message processing.
    public class DashboardTelemetryOptions
    {
        /// Maximum outbox lifecycle events buffered between the observer and the
        /// background processor. Default is 50000; events are dropped beyond this capacity.
        public int ChannelCapacity { get; set; } = 50000;
    }
}
