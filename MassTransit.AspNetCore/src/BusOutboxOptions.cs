namespace MassTransit
{
    /// <summary>
    /// Settings for the bus outbox registered by AddMassTransitBusOutbox. All three flags default
    /// to true, so leaving configure out keeps outbox, auto-commit and abort-on-exception
    /// behaviour.
    /// </summary>
    public class BusOutboxOptions
    {
        /// Whether the bus outbox is enabled by default for all endpoints. Default is true, meaning bus outbox is always enabled unless overridden by attribute.
        public bool EnabledByDefault { get; set; } = true;

        /// Whether to commit automatically after each bus outbox transaction rather than JIT only when required (e.g. dispatching a message in response to incoming message outside of a consumer). Default is true, which commits after each transaction, setting to false will break existing behaviours so use with caution.
        public bool AutoCommit { get; set; } = true;

        /// Whether to abort the bus outbox transaction if an exception occurs during execution. Default is true, which aborts on exception, setting to false may cause data integrity issues if exceptions occur, so use with caution.
        public bool AbortOnException { get; set; } = true;
    }
}
