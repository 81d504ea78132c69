/*
 * Adapts the two Azure clients to IServiceBusHostConfiguration. Listings drain each AsyncPageable
 * into a list through ToList before returning. Single lookups go through GetOrDefault, so a
 * missing entity yields null while any other failure propagates. Receivers and senders are created
 * synchronously and returned as completed tasks. Settings comes from the caller, while the
 * topology and the connection supervisor are created new for each instance.
 */
namespace MassTransit.AzureServiceBusTransport.Configuration;

using Azure;
using Azure.Messaging.ServiceBus;
using Azure.Messaging.ServiceBus.Administration;


/// <summary>
/// Reads the namespace's entities through the administration client and opens receivers and senders
/// through the client. Entities that do not exist read as null.
/// </summary>
public class ServiceBusHostConfiguration :
    IServiceBusHostConfiguration
{
    /// <summary>
    /// Used for every entity read: listings, single lookups and rules.
    /// </summary>
    readonly ServiceBusAdministrationClient _administrationClient;
    /// <summary>
    /// Used only to open receivers and senders.
    /// </summary>
    readonly ServiceBusClient _client;

    public ServiceBusHostConfiguration(ServiceBusAdministrationClient administrationClient, ServiceBusClient client, ServiceBusHostSettings settings)
    {
        _administrationClient = administrationClient;
        _client = client;
        Settings = settings;
    }

    /// <summary>
    /// Both clients are built from the connection string, and the service address is its endpoint.
    /// </summary>
    public ServiceBusHostConfiguration(string connectionString)
        : this(new ServiceBusAdministrationClient(connectionString), new ServiceBusClient(connectionString),
            new ServiceBusHostSettings(ServiceBusConnectionStringProperties.Parse(connectionString).Endpoint))
    {
    }

    public ServiceBusHostSettings Settings { get; }
    /// <summary>
    /// Each instance has its own topology and supervisor, so calling Stop on one does not cancel
    /// another's Stopping token.
    /// </summary>
    public ServiceBusBusTopology Topology { get; } = new();
    public ServiceBusConnectionContextSupervisor ConnectionContextSupervisor { get; } = new();

    public Task<ServiceBusReceiver> CreateQueueReceiver(string queueName, ServiceBusReceiverOptions options, CancellationToken cancellationToken)
    {
        // CreateReceiver is synchronous, so the token is not passed; the caller owns the receiver
        // and disposes it, as the requeue transport does in its finally block.
        return Task.FromResult(_client.CreateReceiver(queueName, options));
    }

    public Task<ServiceBusReceiver> CreateSubscriptionReceiver(string topicName, string subscriptionName, ServiceBusReceiverOptions options,
        CancellationToken cancellationToken)
    {
        // Same as the queue receiver, but addressed by topic and subscription name.
        return Task.FromResult(_client.CreateReceiver(topicName, subscriptionName, options));
    }

    public Task<ServiceBusSender> CreateQueueSender(string queueName, CancellationToken cancellationToken)
    {
        // The caller owns the returned sender and disposes it.
        return Task.FromResult(_client.CreateSender(queueName));
    }

    public async Task<IEnumerable<QueueProperties>> GetQueues(CancellationToken cancellationToken)
    {
        // Every page is awaited before returning, so the whole listing is held in memory; an empty
        // namespace yields an empty list.
        return await ToList(_administrationClient.GetQueuesAsync(cancellationToken)).ConfigureAwait(false);
    }

    public async Task<IEnumerable<QueueRuntimeProperties>> GetQueuesRuntimeProperties(CancellationToken cancellationToken)
    {
        // A second full pass over the queues, reading runtime properties rather than settings.
        return await ToList(_administrationClient.GetQueuesRuntimePropertiesAsync(cancellationToken)).ConfigureAwait(false);
    }

    public Task<QueueProperties?> GetQueue(string queueName, CancellationToken cancellationToken)
    {
        // A missing queue gives null; any other broker error, or a cancellation, still throws.
        return GetOrDefault(() => _administrationClient.GetQueueAsync(queueName, cancellationToken));
    }

    public Task<QueueRuntimeProperties?> GetQueueRuntimeProperties(string queueName, CancellationToken cancellationToken)
    {
        return GetOrDefault(() => _administrationClient.GetQueueRuntimePropertiesAsync(queueName, cancellationToken));
    }

    public async Task<IEnumerable<TopicProperties>> GetTopics(CancellationToken cancellationToken)
    {
        return await ToList(_administrationClient.GetTopicsAsync(cancellationToken)).ConfigureAwait(false);
    }

    public Task<TopicProperties?> GetTopic(string topicName, CancellationToken cancellationToken)
    {
        return GetOrDefault(() => _administrationClient.GetTopicAsync(topicName, cancellationToken));
    }

    public async Task<IEnumerable<SubscriptionProperties>> GetSubscriptions(string topicName, CancellationToken cancellationToken)
    {
        return await ToList(_administrationClient.GetSubscriptionsAsync(topicName, cancellationToken)).ConfigureAwait(false);
    }

    public async Task<IEnumerable<SubscriptionRuntimeProperties>> GetSubscriptionsRuntimeProperties(string topicName, CancellationToken cancellationToken)
    {
        return await ToList(_administrationClient.GetSubscriptionsRuntimePropertiesAsync(topicName, cancellationToken)).ConfigureAwait(false);
    }

    public Task<List<RuleProperties>> GetSubscriptionRules(string topicName, string subscriptionName, CancellationToken cancellationToken)
    {
        // ToList's task is returned directly, with no await, because this member is typed as List
        // rather than IEnumerable.
        return ToList(_administrationClient.GetRulesAsync(topicName, subscriptionName, cancellationToken));
    }

    public Task<SubscriptionProperties?> GetSubscription(string topicName, string subscriptionName, CancellationToken cancellationToken)
    {
        return GetOrDefault(() => _administrationClient.GetSubscriptionAsync(topicName, subscriptionName, cancellationToken));
    }

    public Task<SubscriptionRuntimeProperties?> GetSubscriptionRuntimeProperties(string topicName, string subscriptionName, CancellationToken cancellationToken)
    {
        return GetOrDefault(() => _administrationClient.GetSubscriptionRuntimePropertiesAsync(topicName, subscriptionName, cancellationToken));
    }

    static async Task<List<T>> ToList<T>(AsyncPageable<T> pageable)
        where T : notnull
    {
        var items = new List<T>();
        // Items keep the order the pages return them in, and ConfigureAwait(false) keeps
        // continuations off any captured context.
        await foreach (var item in pageable.ConfigureAwait(false))
            items.Add(item);

        return items;
    }

    /// <summary>
    /// The broker answers a lookup of a missing entity with MessagingEntityNotFound, which reads as null.
    /// </summary>
    static async Task<T?> GetOrDefault<T>(Func<Task<Response<T>>> get)
        where T : class
    {
        try
        {
            // Calling get inside the try catches the failure whether it is thrown at once or when
            // the task is awaited. For example, GetTopic for a deleted topic returns null, while a
            // ServiceBusException with another Reason, such as a timeout, reaches the caller.
            var response = await get().ConfigureAwait(false);

            return response.Value;
        }
        catch (ServiceBusException exception) when (exception.Reason == ServiceBusFailureReason.MessagingEntityNotFound)
        {
            return null;
        }
    }
}
