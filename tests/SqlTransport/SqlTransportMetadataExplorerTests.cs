/*
 * Tests the base SqlTransportMetadataExplorer through Explorer, a subclass that exposes the
 * protected Send and NormalizeQueueTypeCode. Explorer runs over SqlHost, one object that serves as
 * the bus, the host configuration, the connection supervisor and the connection. The tests cover
 * three things: a query retried after one failure, the constructor's null checks, and the mapping
 * of queue type names to numeric codes. Explorer's listing and requeue overrides throw
 * NotSupportedException, because these tests never call them.
 */
namespace MassTransit.Tests.SqlTransport;

using MassTransit.Configuration;
using MassTransit.Metadata;
using MassTransit.SqlTransport;
using MassTransit.Transports;


public class SqlTransportMetadataExplorerTests
{
    [Fact]
    public async Task A_query_that_fails_once_returns_the_result_of_the_retry()
    {
        var attempts = 0;
        var explorer = new Explorer(new SqlHost());

        // The first call throws and the second returns 42. The assertions expect exactly one
        // retry.
        var result = await explorer.Query(_ => ++attempts == 1 ? throw new TimeoutException() : Task.FromResult(42));

        Assert.Equal(42, result);
        Assert.Equal(2, attempts);
    }

    [Fact]
    public void The_factory_and_the_configuration_and_schema_it_returns_are_required()
    {
        var host = new SqlHost();

        // Each case fails at a different stage: no factory at all, a factory returning no
        // configuration, and a factory returning no schema.
        Assert.Equal("hostConfigurationFactory", Assert.Throws<ArgumentNullException>(() => new Explorer(host, null!)).ParamName);
        Assert.Equal("hostConfiguration", Assert.Throws<ArgumentNullException>(() => new Explorer(host, _ => (null!, "transport"))).ParamName);
        Assert.Equal("schema", Assert.Throws<ArgumentNullException>(() => new Explorer(host, _ => (host, null!))).ParamName);
    }

    /// <summary>
    /// Names are trimmed and matched without regard to case. "dead-letter" and "DeadLetter" both
    /// map to 3. Blank text and unknown names such as "topic" map to null.
    /// </summary>
    [Theory]
    [InlineData("queue", 1)]
    [InlineData(" Error ", 2)]
    [InlineData("dead-letter", 3)]
    [InlineData("DeadLetter", 3)]
    [InlineData("archive", 4)]
    [InlineData(" ", null)]
    [InlineData("topic", null)]
    public void Queue_type_names_map_to_their_codes(string queueType, int? code)
    {
        Assert.Equal(code, Explorer.QueueTypeCode(queueType));
    }


    /// <summary>
    /// A SQL transport's bus and host: one connection, and a retry policy of three attempts.
    /// </summary>
    class SqlHost :
        IBusInstance,
        ISqlHostConfiguration,
        IConnectionContextSupervisor,
        ConnectionContext
    {
        /// <summary>
        /// The host serves as its own configuration, so the cast in Explorer's default factory
        /// succeeds.
        /// </summary>
        public IHostConfiguration HostConfiguration => this;
        public IConnectionContextSupervisor ConnectionContextSupervisor => this;
        public CancellationToken Stopping => CancellationToken.None;

        /// <summary>
        /// Runs the pipe on this object, which acts as the single connection.
        /// </summary>
        public Task Send(IPipe<ConnectionContext> pipe, CancellationToken cancellationToken)
        {
            return pipe.Send(this);
        }

        /// <summary>
        /// Calls the callback up to three times. The filter swallows failures on attempts 1 and 2.
        /// A third failure propagates to the caller.
        /// </summary>
        public async Task Retry(Func<Task> callback, CancellationToken cancellationToken, CancellationToken stoppingToken)
        {
            for (var attempt = 1;; attempt++)
            {
                try
                {
                    await callback();
                    return;
                }
                catch (Exception) when (attempt < 3)
                {
                }
            }
        }
    }


    class Explorer :
        SqlTransportMetadataExplorer
    {
        /// <summary>
        /// Passes the factory straight to the base class, which is where the null checks happen.
        /// </summary>
        public Explorer(IBusInstance busInstance, Func<IBusInstance, (ISqlHostConfiguration, string)> hostConfigurationFactory)
            : base(busInstance, hostConfigurationFactory)
        {
        }

        /// <summary>
        /// Uses this bus's own host configuration and the schema "transport".
        /// </summary>
        public Explorer(IBusInstance busInstance)
            : this(busInstance, bus => ((ISqlHostConfiguration)bus.HostConfiguration, "transport"))
        {
        }

        public static int? QueueTypeCode(string queueType) => NormalizeQueueTypeCode(queueType);

        public Task<T> Query<T>(Func<ConnectionContext, Task<T>> callback) => Send(callback, CancellationToken.None);

        public override Task<QueueMetadataResult> GetQueues(int page, int pageSize, CancellationToken cancellationToken) => throw new NotSupportedException();
        public override Task<QueueMetadata> GetQueue(string queueName, CancellationToken cancellationToken) => throw new NotSupportedException();
        public override Task<SourceMetadataResult> GetSources(int page, int pageSize, CancellationToken cancellationToken) => throw new NotSupportedException();
        public override Task<SourceMetadata> GetSource(string sourceName, CancellationToken cancellationToken) => throw new NotSupportedException();
        public override Task<SubscriptionMetadataResult> GetSubscriptions(int page, int pageSize, CancellationToken cancellationToken) => throw new NotSupportedException();

        public override Task<SubscriptionMetadataResult> GetQueueSubscriptions(string queueName, int page, int pageSize, CancellationToken cancellationToken) =>
            throw new NotSupportedException();

        public override Task<TransportMessageMetadataResult> GetMessages(string? queueName, string? queueType, int page, int pageSize,
            CancellationToken cancellationToken, MessageFilterSpecification? filterSpecification) => throw new NotSupportedException();

        public override Task<TransportMessageMetadataResult> GetQueueMessages(string queueName, string? queueType, int page, int pageSize,
            CancellationToken cancellationToken, MessageFilterSpecification? filterSpecification) => throw new NotSupportedException();

        public override Task<TransportMessageSummaryMetadata> GetMessageSummary(string? queueName, CancellationToken cancellationToken) => throw new NotSupportedException();
        public override Task<int> PurgeQueue(string queueName, string? queueType, CancellationToken cancellationToken) => throw new NotSupportedException();
        public override Task<int> RequeueMessage(long messageDeliveryId, string targetQueueType, CancellationToken cancellationToken) => throw new NotSupportedException();

        public override Task<int> RequeueMessages(string queueName, string sourceQueueType, int messageCount, string targetQueueType,
            CancellationToken cancellationToken) => throw new NotSupportedException();
    }
}
