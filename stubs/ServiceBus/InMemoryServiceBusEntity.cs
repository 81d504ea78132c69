// In-memory stand-in for an Azure Service Bus namespace: a queue or a topic subscription, with its
// messages and its dead-letter subqueue.
namespace Stubs.ServiceBus;

using Azure.Messaging.ServiceBus;
using Azure.Messaging.ServiceBus.Administration;


public class InMemoryServiceBusEntity
{
    public InMemoryServiceBusEntity(CreateQueueOptions queue)
    {
        Path = queue.Name;
        Queue = queue;
        LockDuration = queue.LockDuration;
    }

    public InMemoryServiceBusEntity(CreateSubscriptionOptions subscription, IReadOnlyList<CreateRuleOptions> rules)
    {
        Path = $"{subscription.TopicName}/Subscriptions/{subscription.SubscriptionName}";
        Subscription = subscription;
        Rules = rules;
        LockDuration = subscription.LockDuration;
    }

    public string Path { get; }
    public CreateQueueOptions? Queue { get; }
    public CreateSubscriptionOptions? Subscription { get; }
    public IReadOnlyList<CreateRuleOptions> Rules { get; } = [];
    public TimeSpan LockDuration { get; }
    public DateTimeOffset Created { get; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// The namespace moves this to each enqueue time, while the broker's UpdatedAt changes only
    /// when the entity itself is updated.
    /// </summary>
    public DateTimeOffset Updated { get; set; } = DateTimeOffset.UtcNow;
    public List<InMemoryServiceBusMessage> Messages { get; } = [];
    public List<InMemoryServiceBusMessage> DeadLetterMessages { get; } = [];

    public List<InMemoryServiceBusMessage> GetMessages(SubQueue subQueue)
    {
        return subQueue == SubQueue.DeadLetter ? DeadLetterMessages : Messages;
    }
}
