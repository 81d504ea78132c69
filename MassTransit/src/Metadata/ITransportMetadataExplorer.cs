/*
 * Gives read and management access to one transport's queues, sources, subscriptions and messages
 * through paged listings, single lookups by name, a message summary, queue purge and message
 * requeue. GetCapabilities returns flags that match these groups, along with the labels used for
 * sources and subscriptions. Every lookup and listing returns a nullable result except GetQueues
 * and GetMessageSummary.
 */
namespace MassTransit.Metadata;


/// <summary>
/// Reads queues, sources, subscriptions and messages from a transport, and manages its messages.
/// </summary>
public interface ITransportMetadataExplorer
{
    TransportMetadataCapabilities GetCapabilities();

    /// <summary>
    /// Paging starts at page 1 with 20 items per page by default, and the result pairs one page of
    /// Items with a TotalCount.
    /// </summary>
    Task<QueueMetadataResult> GetQueues(int page = 1, int pageSize = 20, CancellationToken cancellationToken = default);

    Task<QueueMetadata?> GetQueue(string queueName, CancellationToken cancellationToken = default);

    Task<SourceMetadataResult?> GetSources(int page = 1, int pageSize = 20, CancellationToken cancellationToken = default);

    Task<SourceMetadata?> GetSource(string sourceName, CancellationToken cancellationToken = default);

    Task<SubscriptionMetadataResult?> GetSubscriptions(int page = 1, int pageSize = 20, CancellationToken cancellationToken = default);

    Task<SubscriptionMetadataResult?> GetQueueSubscriptions(string queueName, int page = 1, int pageSize = 20, CancellationToken cancellationToken = default);

    /// <summary>
    /// The queue name is optional here but required by GetQueueMessages, and the filter comes after
    /// the token, so it is easiest to pass it by name.
    /// </summary>
    Task<TransportMessageMetadataResult?> GetMessages(string? queueName = null, string? queueType = null, int page = 1, int pageSize = 20,
        CancellationToken cancellationToken = default, MessageFilterSpecification? filterSpecification = null);

    Task<TransportMessageMetadataResult?> GetQueueMessages(string queueName, string? queueType = null, int page = 1, int pageSize = 20,
        CancellationToken cancellationToken = default, MessageFilterSpecification? filterSpecification = null);

    Task<TransportMessageSummaryMetadata> GetMessageSummary(string? queueName = null, CancellationToken cancellationToken = default);

    Task<int> PurgeQueue(string queueName, string? queueType = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Picks out a single message by the MessageDeliveryId carried in TransportMessageMetadata, and
    /// the target queue type defaults to "queue".
    /// </summary>
    Task<int> RequeueMessage(long messageDeliveryId, string targetQueueType = "queue", CancellationToken cancellationToken = default);

    /// <summary>
    /// This bulk form names a queue, its source queue type and a message count instead of a single
    /// delivery id.
    /// </summary>
    Task<int> RequeueMessages(string queueName, string sourceQueueType, int messageCount, string targetQueueType = "queue",
        CancellationToken cancellationToken = default);
}
