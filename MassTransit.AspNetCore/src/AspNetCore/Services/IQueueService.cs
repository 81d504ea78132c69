/*
 * Contract for inspecting and operating on transport queues for a bus. It offers paginated reads
 * of queues, sources, subscriptions and messages, along with a topology graph, message summaries
 * and fault groups. It also has actions that requeue or purge messages and start or stop receive
 * endpoints. Every method accepts a cancellation token. The bus name is optional on every method
 * except the endpoint start and stop calls, which require one.
 */
using MassTransit.AspNetCore.Contracts;
using MassTransit.Metadata;

namespace MassTransit.AspNetCore.Services
{
    public interface IQueueService
    {
        /// <summary>
        /// Every method with paging parameters defaults to page 1 with 20 items per page.
        /// </summary>
        Task<PaginatedResult<QueueMetadata>> GetQueues(
            int page = 1,
            int pageSize = 20,
            string? busName = null,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// The nullable return type allows for a name with no matching queue; GetSource follows the
        /// same shape.
        /// </summary>
        Task<QueueMetadata?> GetQueue(
            string queueName,
            string? busName = null,
            CancellationToken cancellationToken = default);

        Task<PaginatedResult<SourceMetadata>> GetSources(
            int page = 1,
            int pageSize = 20,
            string? busName = null,
            CancellationToken cancellationToken = default);

        Task<SourceMetadata?> GetSource(
            string sourceName,
            string? busName = null,
            CancellationToken cancellationToken = default);

        Task<PaginatedResult<SubscriptionMetadata>> GetSubscriptions(
            int page = 1,
            int pageSize = 20,
            string? busName = null,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Overload that narrows subscriptions to one source and subscription name, keeping the
        /// same paging defaults.
        /// </summary>
        Task<PaginatedResult<SubscriptionMetadata>> GetSubscriptions(
            string sourceName,
            string subscriptionName,
            int page = 1,
            int pageSize = 20,
            string? busName = null,
            CancellationToken cancellationToken = default);

        Task<PaginatedResult<SubscriptionMetadata>> GetQueueSubscriptions(
            string queueName,
            int page = 1,
            int pageSize = 20,
            string? busName = null,
            CancellationToken cancellationToken = default);

        Task<TopologyGraphResponse> GetTopologyGraph(
            string? busName = null,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Here queueName is optional, unlike GetQueueMessages where it is required. The filter
        /// specification comes after the cancellation token, so passing it while leaving earlier
        /// defaults needs a named argument.
        /// </summary>
        Task<PaginatedResult<TransportMessageMetadata>> GetMessages(
            string? queueName = null,
            string? queueType = null,
            int page = 1,
            int pageSize = 20,
            string? busName = null,
            CancellationToken cancellationToken = default,
            MessageFilterSpecification? filterSpecification = null);

        Task<PaginatedResult<TransportMessageMetadata>> GetQueueMessages(
            string queueName,
            string? queueType = null,
            int page = 1,
            int pageSize = 20,
            string? busName = null,
            CancellationToken cancellationToken = default,
            MessageFilterSpecification? filterSpecification = null);

        /// <summary>
        /// A null queue name is accepted, so a summary can be requested without naming a queue.
        /// </summary>
        Task<TransportMessageSummaryMetadata> GetMessageSummary(
            string? queueName = null,
            string? busName = null,
            CancellationToken cancellationToken = default);

        Task<PaginatedResult<FaultGroupMetadata>> GetFaultGroups(
            FaultGroupFilterSpecification specification,
            string? busName = null,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// The fault group requeue and purge calls take an action specification rather than paging
        /// values and return an int, like the other requeue and purge calls.
        /// </summary>
        Task<int> RequeueFaultGroup(
            FaultGroupActionSpecification specification,
            string? busName = null,
            CancellationToken cancellationToken = default);

        Task<int> PurgeFaultGroup(
            FaultGroupActionSpecification specification,
            string? busName = null,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// The single form takes only a delivery id; targetQueueType defaults to "queue" here and
        /// in RequeueMessages.
        /// </summary>
        Task<int> RequeueMessage(
            long messageDeliveryId,
            string? busName = null,
            string targetQueueType = "queue",
            CancellationToken cancellationToken = default);

        /// <summary>
        /// The bulk form requires a queue name, a source queue type and a message count.
        /// </summary>
        Task<int> RequeueMessages(
            string queueName,
            string sourceQueueType,
            int messageCount,
            string? busName = null,
            string targetQueueType = "queue",
            CancellationToken cancellationToken = default);

        /// <summary>
        /// queueType is optional, so a purge can be issued without naming a queue type.
        /// </summary>
        Task<int> PurgeQueue(
            string queueName,
            string? queueType = null,
            string? busName = null,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Start and stop return a bool rather than a count.
        /// </summary>
        Task<bool> StartReceiveEndpoint(
            string busName,
            string endpointName,
            CancellationToken cancellationToken = default);

        Task<bool> StopReceiveEndpoint(
            string busName,
            string endpointName,
            CancellationToken cancellationToken = default);
    }
}
