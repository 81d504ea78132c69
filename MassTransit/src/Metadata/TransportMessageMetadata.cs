/*
 * One message as stored in a transport: its delivery id and queue, the message and correlation
 * identifiers, the type and times, the content type, body and headers, the addresses, the routing
 * and partition keys, the priority and the delivery counts. RequeueMessage takes the
 * MessageDeliveryId to pick out a single message.
 */
namespace MassTransit.Metadata;


public class TransportMessageMetadata
{
    public long MessageDeliveryId { get; set; }
    public string QueueName { get; set; }
    public string QueueType { get; set; }
    public Guid TransportMessageId { get; set; }
    public Guid? MessageId { get; set; }
    public Guid? CorrelationId { get; set; }
    public Guid? ConversationId { get; set; }
    public Guid? RequestId { get; set; }
    public Guid? InitiatorId { get; set; }
    public string? MessageType { get; set; }
    public DateTime EnqueueTime { get; set; }
    public DateTime? SentTime { get; set; }
    public DateTime? ExpirationTime { get; set; }
    public string? ContentType { get; set; }
    /// <summary>
    /// The body and both sets of headers are held as strings, not as bytes.
    /// </summary>
    public string? Body { get; set; }
    public string? Headers { get; set; }
    public string? Host { get; set; }
    public string? SourceAddress { get; set; }
    public string? DestinationAddress { get; set; }
    public string? ResponseAddress { get; set; }
    public string? FaultAddress { get; set; }
    public string? RoutingKey { get; set; }
    public string? PartitionKey { get; set; }
    public string? TransportHeaders { get; set; }
    public short Priority { get; set; }
    public int DeliveryCount { get; set; }
    public int MaxDeliveryCount { get; set; }
}
