namespace MassTransit.AzureServiceBusTransport.Configuration;

using Azure.Messaging.ServiceBus;
using Azure.Messaging.ServiceBus.Administration;
using MassTransit.Configuration;


/// <summary>
/// The Azure Service Bus namespace a bus is connected to: its entities, read through the
/// administration client, and receivers over its messages.
/// </summary>
public interface IServiceBusHostConfiguration :
    IHostConfiguration
{
    ServiceBusHostSettings Settings { get; }
    ServiceBusBusTopology Topology { get; }
    ServiceBusConnectionContextSupervisor ConnectionContextSupervisor { get; }

    Task<ServiceBusReceiver> CreateQueueReceiver(string queueName, ServiceBusReceiverOptions options, CancellationToken cancellationToken);

    Task<ServiceBusReceiver> CreateSubscriptionReceiver(string topicName, string subscriptionName, ServiceBusReceiverOptions options,
        CancellationToken cancellationToken);

    Task<IEnumerable<QueueProperties>> GetQueues(CancellationToken cancellationToken);

    Task<IEnumerable<QueueRuntimeProperties>> GetQueuesRuntimeProperties(CancellationToken cancellationToken);

    /// <summary>
    /// Null when the queue does not exist.
    /// </summary>
    Task<QueueProperties?> GetQueue(string queueName, CancellationToken cancellationToken);

    /// <summary>
    /// Null when the queue does not exist.
    /// </summary>
    Task<QueueRuntimeProperties?> GetQueueRuntimeProperties(string queueName, CancellationToken cancellationToken);

    Task<IEnumerable<TopicProperties>> GetTopics(CancellationToken cancellationToken);

    /// <summary>
    /// Null when the topic does not exist.
    /// </summary>
    Task<TopicProperties?> GetTopic(string topicName, CancellationToken cancellationToken);

    Task<IEnumerable<SubscriptionProperties>> GetSubscriptions(string topicName, CancellationToken cancellationToken);

    Task<IEnumerable<SubscriptionRuntimeProperties>> GetSubscriptionsRuntimeProperties(string topicName, CancellationToken cancellationToken);

    Task<List<RuleProperties>> GetSubscriptionRules(string topicName, string subscriptionName, CancellationToken cancellationToken);

    /// <summary>
    /// Null when the topic or the subscription does not exist.
    /// </summary>
    Task<SubscriptionProperties?> GetSubscription(string topicName, string subscriptionName, CancellationToken cancellationToken);

    /// <summary>
    /// Null when the topic or the subscription does not exist.
    /// </summary>
    Task<SubscriptionRuntimeProperties?> GetSubscriptionRuntimeProperties(string topicName, string subscriptionName, CancellationToken cancellationToken);

    Task<ServiceBusSender> CreateQueueSender(string queueName, CancellationToken cancellationToken);
}
