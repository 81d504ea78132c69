namespace MassTransit
{
    /// Configures the in-memory sliding-window metrics. Raw outbox lifecycle events
    /// are aggregated into fixed wall-clock buckets; each map (endpoints,
    /// components, a component's endpoints) is bounded so the dashboard cannot grow
    /// without limit. Entries that stop seeing activity for
    /// <see cref="InactiveEvictionSeconds" /> are pruned by a periodic sweep.
    public class DashboardMetricsOptions
    {
        /// Whether metrics aggregation is enabled. Disabled by default.
        public bool Enabled { get; set; }

        /// The sliding-window size in seconds. Metrics for a window are the sum over the
        /// buckets in that window. Default is 300 (5 minutes).
        public int WindowSeconds { get; set; } = 300;

        /// The bucket resolution in seconds. Smaller buckets give a finer-grained, more
        /// responsive window at the cost of more buckets per series. Default is 5.
        public int BucketSeconds { get; set; } = 5;

        /// The suggested polling interval in seconds a client should use when
        /// polling the throughput/duration summary and the metrics stream. Default is 5.
        public int StreamIntervalSeconds { get; set; } = 5;

        /// Seconds an endpoint or component may go without activity before being evicted.
        /// Default is 900 (15 minutes); non-positive disables time-based eviction (capacity still applies).
        public int InactiveEvictionSeconds { get; set; } = 900;

        /// Maximum endpoints retained per bus. Default is 256.
        public int MaxEndpointsPerBus { get; set; } = 256;

        /// Maximum components retained per bus. Default is 512.
        public int MaxComponentsPerBus { get; set; } = 512;

        /// Maximum endpoints tracked per component. Default is 16.
        public int MaxComponentEndpoints { get; set; } = 16;
    }
}
