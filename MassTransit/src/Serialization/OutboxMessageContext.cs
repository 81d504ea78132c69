namespace MassTransit.Serialization;

using System.Collections.Generic;


/// <summary>
/// A message stored in an outbox, with what is needed to send it again.
/// </summary>
public interface OutboxMessageContext
{
    Guid MessageId { get; }
    Guid? RequestId { get; }
    Guid? CorrelationId { get; }
    Guid? ConversationId { get; }
    Guid? InitiatorId { get; }
    Uri? SourceAddress { get; }
    Uri? DestinationAddress { get; }
    Uri? ResponseAddress { get; }
    Uri? FaultAddress { get; }
    DateTime? ExpirationTime { get; }
    string ContentType { get; }
    string MessageType { get; }
    Headers Headers { get; }
    IReadOnlyDictionary<string, object> Properties { get; }
}
