// In-memory stand-in for an Azure Service Bus namespace: a message held by a queue, a subscription or
// their dead-letter subqueue.
namespace Stubs.ServiceBus;

using Azure.Messaging.ServiceBus;


public class InMemoryServiceBusMessage
{
    public InMemoryServiceBusMessage(ServiceBusMessage message, long sequenceNumber)
    {
        Message = message;
        SequenceNumber = sequenceNumber;
        EnqueuedTime = DateTimeOffset.UtcNow;
    }

    public ServiceBusMessage Message { get; }
    public long SequenceNumber { get; }
    public DateTimeOffset EnqueuedTime { get; }
    public int DeliveryCount { get; set; }
    public Guid LockToken { get; set; }
    public DateTimeOffset LockedUntil { get; set; }

    public bool IsLocked => LockedUntil > DateTimeOffset.UtcNow;

    public ServiceBusReceivedMessage ToReceivedMessage()
    {
        // A peeked locked message keeps its lock token here, while the broker gives peeked
        // messages none.
        return ServiceBusModelFactory.ServiceBusReceivedMessage(Message.Body, Message.MessageId, Message.PartitionKey, null, Message.SessionId,
            Message.ReplyToSessionId, Message.TimeToLive, Message.CorrelationId, Message.Subject, Message.To, Message.ContentType, Message.ReplyTo,
            Message.ScheduledEnqueueTime, new Dictionary<string, object>(Message.ApplicationProperties), LockToken, DeliveryCount, LockedUntil,
            SequenceNumber, null, SequenceNumber, EnqueuedTime);
    }
}
