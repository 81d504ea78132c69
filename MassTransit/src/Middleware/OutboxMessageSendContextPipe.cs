/*
 * Replays a stored outbox message onto an outgoing SendContext without deserializing it. Send
 * copies the message's identifiers, addresses, expiration, content type, message types, headers
 * and transport properties onto the context. The body bytes given at construction are wrapped in a
 * CopyBodySerializer so the stored payload is sent as is.
 */
namespace MassTransit.Middleware;

using System;
using System.Linq;
using System.Net.Mime;
using System.Threading.Tasks;
using Context;
using Serialization;


/// <summary>
/// Creates a SendContext from an OutboxMessageContext without requiring deserialization
/// </summary>
public class OutboxMessageSendContextPipe :
    IPipe<SendContext>
{
    readonly byte[]? _bodyBytes;
    readonly Uri? _destinationAddress;
    readonly OutboxMessageContext _message;

    public OutboxMessageSendContextPipe(OutboxMessageContext message, byte[]? bodyBytes, Uri? destinationAddress)
    {
        _message = message ?? throw new ArgumentNullException(nameof(message));
        _bodyBytes = bodyBytes;
        _destinationAddress = destinationAddress;
    }

    public Task Send(SendContext context)
    {
        var contentType = new ContentType(_message.ContentType);

        // The message's own destination wins, then the one given at construction, and otherwise
        // the context keeps its current address.
        context.DestinationAddress = _message.DestinationAddress ?? _destinationAddress ?? context.DestinationAddress;

        context.MessageId = _message.MessageId;
        context.RequestId = _message.RequestId;
        context.ConversationId = _message.ConversationId;
        context.CorrelationId = _message.CorrelationId;
        context.InitiatorId = _message.InitiatorId;
        context.SourceAddress = _message.SourceAddress;
        context.ResponseAddress = _message.ResponseAddress;
        context.FaultAddress = _message.FaultAddress;
        context.Serializer = new CopyBodySerializer(contentType, new BinaryMessageBody(_bodyBytes));
        if (_message.ExpirationTime.HasValue)
            context.TimeToLive = _message.ExpirationTime.Value.ToUniversalTime() - DateTime.UtcNow;

        if (!string.IsNullOrWhiteSpace(_message.ContentType))
            context.ContentType = new ContentType(_message.ContentType);

        if (!string.IsNullOrWhiteSpace(_message.MessageType))
            context.SupportedMessageTypes = _message.MessageType.Split(';');

        foreach (var header in _message.Headers.GetAll())
            context.Headers.Set(header.Key, header.Value, true);

        // Properties are applied only when there are some and the context is a transport send
        // context.
        if (_message.Properties.Count > 0 && context is TransportSendContext transportSendContext)
            transportSendContext.ReadPropertiesFrom(_message.Properties);

        return Task.CompletedTask;
    }

    public void Probe(ProbeContext context)
    {
    }
}
