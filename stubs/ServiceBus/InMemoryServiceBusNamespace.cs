// In-memory stand-in for an Azure Service Bus namespace: its queues, topics and subscriptions (with
// ForwardTo and rules), their messages with sequence numbers, and the dead-letter subqueues. The
// administration client, the client, receivers and senders of this folder work on it.
namespace Stubs.ServiceBus;

using Azure.Messaging.ServiceBus;
using Azure.Messaging.ServiceBus.Administration;


public class InMemoryServiceBusNamespace
{
    readonly SortedDictionary<string, InMemoryServiceBusEntity> _entities = new(StringComparer.OrdinalIgnoreCase);
    readonly SortedDictionary<string, (CreateTopicOptions Options, DateTimeOffset Created)> _topics = new(StringComparer.OrdinalIgnoreCase);
    long _sequenceNumber;

    public InMemoryServiceBusNamespace(Uri serviceUri)
    {
        ServiceUri = serviceUri;
    }

    /// <summary>
    /// The namespace address, such as sb://example.servicebus.windows.net/
    /// </summary>
    public Uri ServiceUri { get; }

    public void AddQueue(CreateQueueOptions options)
    {
        lock (_entities)
            _entities.Add(options.Name, new InMemoryServiceBusEntity(options));
    }

    public void AddTopic(CreateTopicOptions options)
    {
        lock (_entities)
            _topics.Add(options.Name, (options, DateTimeOffset.UtcNow));
    }

    /// <summary>
    /// A subscription created without rules gets the broker's default rule, which matches every message.
    /// </summary>
    public void AddSubscription(CreateSubscriptionOptions options, params CreateRuleOptions[] rules)
    {
        lock (_entities)
        {
            GetTopic(options.TopicName);

            var entity = new InMemoryServiceBusEntity(options, rules.Length > 0 ? rules : [new CreateRuleOptions()]);
            _entities.Add(entity.Path, entity);
        }
    }

    /// <summary>
    /// Enqueues the message on a queue, or on a subscription given as "topic/Subscriptions/name".
    /// </summary>
    public long Send(string entityPath, ServiceBusMessage message)
    {
        lock (_entities)
        {
            var entity = GetEntity(entityPath);
            var stored = new InMemoryServiceBusMessage(message, ++_sequenceNumber);
            entity.Messages.Add(stored);
            entity.Updated = stored.EnqueuedTime;

            return stored.SequenceNumber;
        }
    }

    /// <summary>
    /// Puts the message straight into the entity's dead-letter subqueue with the broker's reason and
    /// description properties.
    /// </summary>
    public long DeadLetter(string entityPath, ServiceBusMessage message, string reason, string? description = null)
    {
        message.ApplicationProperties["DeadLetterReason"] = reason;
        if (description != null)
            message.ApplicationProperties["DeadLetterErrorDescription"] = description;

        lock (_entities)
        {
            var entity = GetEntity(entityPath);
            var stored = new InMemoryServiceBusMessage(message, ++_sequenceNumber);
            entity.DeadLetterMessages.Add(stored);
            entity.Updated = stored.EnqueuedTime;

            return stored.SequenceNumber;
        }
    }

    public List<InMemoryServiceBusEntity> GetQueues()
    {
        lock (_entities)
            return _entities.Values.Where(x => x.Queue != null).ToList();
    }

    public InMemoryServiceBusEntity GetQueue(string queueName)
    {
        lock (_entities)
        {
            var entity = GetEntity(queueName);

            return entity.Queue != null ? entity : throw NotFound(queueName);
        }
    }

    public List<(CreateTopicOptions Options, DateTimeOffset Created)> GetTopics()
    {
        lock (_entities)
            return _topics.Values.ToList();
    }

    public (CreateTopicOptions Options, DateTimeOffset Created) GetTopic(string topicName)
    {
        lock (_entities)
            return _topics.TryGetValue(topicName, out var topic) ? topic : throw NotFound(topicName);
    }

    public List<InMemoryServiceBusEntity> GetSubscriptions(string topicName)
    {
        lock (_entities)
        {
            GetTopic(topicName);

            return _entities.Values.Where(x => string.Equals(x.Subscription?.TopicName, topicName, StringComparison.OrdinalIgnoreCase)).ToList();
        }
    }

    public InMemoryServiceBusEntity GetSubscription(string topicName, string subscriptionName)
    {
        lock (_entities)
            return GetEntity($"{topicName}/Subscriptions/{subscriptionName}");
    }

    /// <summary>
    /// The active and dead-lettered message counts and the size of their bodies, read together.
    /// </summary>
    public (long Active, long DeadLetter, long SizeInBytes) GetCounts(InMemoryServiceBusEntity entity)
    {
        lock (_entities)
            return (entity.Messages.Count, entity.DeadLetterMessages.Count,
                entity.Messages.Concat(entity.DeadLetterMessages).Sum(x => (long)x.Message.Body.ToMemory().Length));
    }

    /// <summary>
    /// Locked messages are peeked too, and peeking changes nothing.
    /// </summary>
    public List<ServiceBusReceivedMessage> Peek(string entityPath, SubQueue subQueue, long fromSequenceNumber, int maxMessages)
    {
        lock (_entities)
            return GetEntity(entityPath).GetMessages(subQueue)
                .Where(x => x.SequenceNumber >= fromSequenceNumber)
                .OrderBy(x => x.SequenceNumber)
                .Take(maxMessages)
                .Select(x => x.ToReceivedMessage())
                .ToList();
    }

    /// <summary>
    /// Takes the oldest unlocked messages: PeekLock locks them for the entity's lock duration and counts
    /// a delivery, ReceiveAndDelete removes them.
    /// </summary>
    public List<ServiceBusReceivedMessage> Receive(string entityPath, SubQueue subQueue, int maxMessages, ServiceBusReceiveMode receiveMode)
    {
        lock (_entities)
        {
            var entity = GetEntity(entityPath);
            var messages = entity.GetMessages(subQueue);
            var received = messages.Where(x => !x.IsLocked).OrderBy(x => x.SequenceNumber).Take(maxMessages).ToList();

            foreach (var message in received)
            {
                message.DeliveryCount++;
                if (receiveMode == ServiceBusReceiveMode.ReceiveAndDelete)
                    messages.Remove(message);
                else
                {
                    message.LockToken = Guid.NewGuid();
                    message.LockedUntil = DateTimeOffset.UtcNow + entity.LockDuration;
                }
            }

            return received.Select(x => x.ToReceivedMessage()).ToList();
        }
    }

    public void Complete(string entityPath, SubQueue subQueue, string lockToken)
    {
        lock (_entities)
        {
            var messages = GetEntity(entityPath).GetMessages(subQueue);
            messages.Remove(GetLocked(messages, lockToken));
        }
    }

    /// <summary>
    /// Releases the lock, so the message can be received again; the given properties are set on it first.
    /// </summary>
    public void Abandon(string entityPath, SubQueue subQueue, string lockToken, IDictionary<string, object>? propertiesToModify)
    {
        lock (_entities)
        {
            var message = GetLocked(GetEntity(entityPath).GetMessages(subQueue), lockToken);

            foreach (var property in propertiesToModify ?? new Dictionary<string, object>())
                message.Message.ApplicationProperties[property.Key] = property.Value;

            message.LockToken = Guid.Empty;
            message.LockedUntil = default;
        }
    }

    static InMemoryServiceBusMessage GetLocked(List<InMemoryServiceBusMessage> messages, string lockToken)
    {
        return messages.FirstOrDefault(x => x.IsLocked && x.LockToken.ToString() == lockToken)
            ?? throw new ServiceBusException("The lock on the message has expired or the message was already settled.", ServiceBusFailureReason.MessageLockLost);
    }

    InMemoryServiceBusEntity GetEntity(string entityPath)
    {
        return _entities.TryGetValue(entityPath.Trim('/'), out var entity) ? entity : throw NotFound(entityPath);
    }

    static ServiceBusException NotFound(string entityPath)
    {
        return new ServiceBusException($"The messaging entity '{entityPath}' could not be found.", ServiceBusFailureReason.MessagingEntityNotFound, entityPath);
    }
}
