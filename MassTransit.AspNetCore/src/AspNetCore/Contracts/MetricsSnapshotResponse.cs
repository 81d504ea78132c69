/*
 * Data shapes for a metrics snapshot. The top-level response carries a timestamp, a window length
 * in seconds, a bus name, aggregate totals and rates, and lists of points, endpoints and
 * components. The totals type holds long message counters plus average, max and 95th-percentile
 * figures for consume duration and latency.
 */
namespace MassTransit.AspNetCore.Contracts
{
    public class MetricsSnapshotResponse
    {
        public DateTimeOffset Timestamp { get; set; }

        public int WindowSeconds { get; set; }

        public string BusName { get; set; } = string.Empty;

        /// <summary>
        /// Totals, Rates and every list start as new empty instances, so a freshly built snapshot
        /// has no null members to guard against.
        /// </summary>
        public MetricsTotalsResponse Totals { get; set; } = new();

        public MetricsRatesResponse Rates { get; set; } = new();

        public List<MetricsPointResponse> Points { get; set; } = [];

        public List<EndpointMetricsResponse> Endpoints { get; set; } = [];

        public List<ComponentMetricsResponse> Components { get; set; } = [];
    }

    public class MetricsTotalsResponse
    {
        public long Received { get; set; }

        public long Consumed { get; set; }

        public long Published { get; set; }

        public long Sent { get; set; }

        public long Faulted { get; set; }

        public double ConsumeDurationMsAvg { get; set; }

        public double ConsumeDurationMsMax { get; set; }

        public double ConsumeDurationMsP95 { get; set; }

        public double ConsumeLatencyMsAvg { get; set; }

        public double ConsumeLatencyMsMax { get; set; }

        public double ConsumeLatencyMsP95 { get; set; }
    }
}
