namespace MassTransit
{
    /// Configures the in-memory topology flow graph maintained from outbox
    /// lifecycle events. Each map (endpoints, edges, conversations) is bounded so the
    /// dashboard cannot grow without limit; entries that stop seeing activity for
    /// <see cref="InactiveEvictionSeconds" /> are pruned by a periodic sweep.
    public class DashboardFlowOptions
    {
        /// Whether to build the in-memory topology flow graph. Disabled by default.
        public bool Enabled { get; set; }

        /// Seconds an endpoint, edge or conversation link may go without activity before
        /// being evicted. Default is 900 (15 minutes); non-positive disables time-based
        /// eviction (capacity still applies).
        public int InactiveEvictionSeconds { get; set; } = 900;

        /// Maximum flow endpoints retained per bus. Default is 512.
        public int MaxNodesPerBus { get; set; } = 512;

        /// Maximum flow edges retained per bus. Default is 2048.
        public int MaxEdgesPerBus { get; set; } = 2048;

        /// Maximum conversation links retained per bus (one per in-flight message id).
        /// Default is 10000.
        public int MaxConversationLinksPerBus { get; set; } = 10000;

        /// Maximum distinct message types tracked per emitting endpoint. Additional message
        /// types emitted by the same endpoint are discarded. Default is 8.
        public int MaxEdgeMessageTypes { get; set; } = 8;
    }
}
