// In-memory stand-in for an Azure Service Bus namespace: the administration client, answering the
// entity and runtime lookups from the in-memory namespace. Missing entities raise
// MessagingEntityNotFound, as the broker does.
namespace Stubs.ServiceBus;

using Azure;
using Azure.Messaging.ServiceBus;
using Azure.Messaging.ServiceBus.Administration;


/// <summary>
/// The cancellation token is ignored by every method here, while the SDK client passes it on so
/// that a call can be cancelled.
/// </summary>
public class InMemoryServiceBusAdministrationClient :
    ServiceBusAdministrationClient
{
    readonly InMemoryServiceBusNamespace _namespace;

    public InMemoryServiceBusAdministrationClient(InMemoryServiceBusNamespace @namespace)
    {
        _namespace = @namespace;
    }

    public override AsyncPageable<QueueProperties> GetQueuesAsync(CancellationToken cancellationToken = default)
    {
        return ToPageable(_namespace.GetQueues().Select(ToQueueProperties));
    }

    public override AsyncPageable<QueueRuntimeProperties> GetQueuesRuntimePropertiesAsync(CancellationToken cancellationToken = default)
    {
        return ToPageable(_namespace.GetQueues().Select(ToQueueRuntimeProperties));
    }

    public override Task<Response<QueueProperties>> GetQueueAsync(string name, CancellationToken cancellationToken = default)
    {
        return ToResponse(() => ToQueueProperties(_namespace.GetQueue(name)));
    }

    public override Task<Response<QueueRuntimeProperties>> GetQueueRuntimePropertiesAsync(string name, CancellationToken cancellationToken = default)
    {
        return ToResponse(() => ToQueueRuntimeProperties(_namespace.GetQueue(name)));
    }

    public override AsyncPageable<TopicProperties> GetTopicsAsync(CancellationToken cancellationToken = default)
    {
        return ToPageable(_namespace.GetTopics().Select(x => ToTopicProperties(x.Options)));
    }

    public override Task<Response<TopicProperties>> GetTopicAsync(string name, CancellationToken cancellationToken = default)
    {
        return ToResponse(() => ToTopicProperties(_namespace.GetTopic(name).Options));
    }

    public override AsyncPageable<SubscriptionProperties> GetSubscriptionsAsync(string topicName, CancellationToken cancellationToken = default)
    {
        return ToPageable(_namespace.GetSubscriptions(topicName).Select(ToSubscriptionProperties));
    }

    public override AsyncPageable<SubscriptionRuntimeProperties> GetSubscriptionsRuntimePropertiesAsync(string topicName,
        CancellationToken cancellationToken = default)
    {
        return ToPageable(_namespace.GetSubscriptions(topicName).Select(ToSubscriptionRuntimeProperties));
    }

    public override Task<Response<SubscriptionProperties>> GetSubscriptionAsync(string topicName, string subscriptionName,
        CancellationToken cancellationToken = default)
    {
        return ToResponse(() => ToSubscriptionProperties(_namespace.GetSubscription(topicName, subscriptionName)));
    }

    public override Task<Response<SubscriptionRuntimeProperties>> GetSubscriptionRuntimePropertiesAsync(string topicName, string subscriptionName,
        CancellationToken cancellationToken = default)
    {
        return ToResponse(() => ToSubscriptionRuntimeProperties(_namespace.GetSubscription(topicName, subscriptionName)));
    }

    public override AsyncPageable<RuleProperties> GetRulesAsync(string topicName, string subscriptionName, CancellationToken cancellationToken = default)
    {
        // A missing topic or subscription throws here at the call, as in GetSubscriptionsAsync,
        // rather than when the pages are read as with the SDK.
        return ToPageable(_namespace.GetSubscription(topicName, subscriptionName).Rules
            .Select(x => ServiceBusModelFactory.RuleProperties(x.Name, x.Filter, x.Action)));
    }

    static QueueProperties ToQueueProperties(InMemoryServiceBusEntity entity)
    {
        var queue = entity.Queue!;

        return ServiceBusModelFactory.QueueProperties(queue.Name, queue.LockDuration, queue.MaxSizeInMegabytes, queue.RequiresDuplicateDetection,
            queue.RequiresSession, queue.DefaultMessageTimeToLive, queue.AutoDeleteOnIdle, queue.DeadLetteringOnMessageExpiration,
            queue.DuplicateDetectionHistoryTimeWindow, queue.MaxDeliveryCount, queue.EnableBatchedOperations, queue.Status, queue.ForwardTo,
            queue.ForwardDeadLetteredMessagesTo, queue.UserMetadata ?? string.Empty, queue.EnablePartitioning);
    }

    QueueRuntimeProperties ToQueueRuntimeProperties(InMemoryServiceBusEntity entity)
    {
        var (active, deadLetter, size) = _namespace.GetCounts(entity);

        // Scheduled and transfer counts are fixed at 0 here, and the last access time is the
        // update time, while the broker tracks each of them.
        return ServiceBusModelFactory.QueueRuntimeProperties(entity.Path, active, 0, deadLetter, 0, 0, active + deadLetter, size,
            entity.Created, entity.Updated, entity.Updated);
    }

    static TopicProperties ToTopicProperties(CreateTopicOptions topic)
    {
        return ServiceBusModelFactory.TopicProperties(topic.Name, topic.MaxSizeInMegabytes, topic.RequiresDuplicateDetection, topic.DefaultMessageTimeToLive,
            topic.AutoDeleteOnIdle, topic.DuplicateDetectionHistoryTimeWindow, topic.EnableBatchedOperations, topic.Status, topic.EnablePartitioning);
    }

    static SubscriptionProperties ToSubscriptionProperties(InMemoryServiceBusEntity entity)
    {
        var subscription = entity.Subscription!;

        return ServiceBusModelFactory.SubscriptionProperties(subscription.TopicName, subscription.SubscriptionName, subscription.LockDuration,
            subscription.RequiresSession, subscription.DefaultMessageTimeToLive, subscription.AutoDeleteOnIdle, subscription.DeadLetteringOnMessageExpiration,
            subscription.MaxDeliveryCount, subscription.EnableBatchedOperations, subscription.Status, subscription.ForwardTo,
            subscription.ForwardDeadLetteredMessagesTo, subscription.UserMetadata ?? string.Empty);
    }

    SubscriptionRuntimeProperties ToSubscriptionRuntimeProperties(InMemoryServiceBusEntity entity)
    {
        var subscription = entity.Subscription!;
        var (active, deadLetter, _) = _namespace.GetCounts(entity);

        return ServiceBusModelFactory.SubscriptionRuntimeProperties(subscription.TopicName, subscription.SubscriptionName, active, deadLetter, 0, 0,
            active + deadLetter, entity.Created, entity.Updated, entity.Updated);
    }

    static AsyncPageable<T> ToPageable<T>(IEnumerable<T> items)
        where T : notnull
    {
        // All items go in one page with no continuation token, taken when the method is called,
        // while the SDK fetches pages as they are enumerated.
        return AsyncPageable<T>.FromPages([Page<T>.FromValues(items.ToList(), null, null!)]);
    }

    /// <summary>
    /// A lookup of a missing entity fails the returned task, as the broker call does.
    /// </summary>
    static Task<Response<T>> ToResponse<T>(Func<T> get)
    {
        try
        {
            // No raw response is given here, unlike the SDK, whose responses wrap the HTTP reply.
            return Task.FromResult(Response.FromValue(get(), null!));
        }
        catch (ServiceBusException exception)
        {
            return Task.FromException<Response<T>>(exception);
        }
    }
}
