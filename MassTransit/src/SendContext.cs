/*
 * The settings of an outgoing message: addresses, correlation ids, time to live, content type,
 * supported message types, serializer and headers. The generic form adds the typed message.
 * CopyBodySerializer returns its stored body without reading this context.
 */
namespace MassTransit;

using System.Net.Mime;


public interface SendContext
{
    Uri? DestinationAddress { get; set; }
    Uri? SourceAddress { get; set; }
    Uri? ResponseAddress { get; set; }
    Uri? FaultAddress { get; set; }
    Guid? MessageId { get; set; }
    Guid? RequestId { get; set; }
    Guid? ConversationId { get; set; }
    Guid? CorrelationId { get; set; }
    Guid? InitiatorId { get; set; }
    TimeSpan? TimeToLive { get; set; }
    ContentType? ContentType { get; set; }
    string[] SupportedMessageTypes { get; set; }
    IMessageSerializer Serializer { get; set; }
    SendHeaders Headers { get; }
}


public interface SendContext<out T> :
    SendContext
    where T : class
{
    T Message { get; }
}
