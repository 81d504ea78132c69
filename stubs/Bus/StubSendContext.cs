// Stand-in for the library's missing bus runtime: an in-process bus for the dashboard, the example and the tests.
namespace Stubs.Bus;

using System.Net.Mime;
using MassTransit;
using MassTransit.Context;


/// <summary>
/// A message on its way out, as the send and publish observers and send pipes see it.
/// </summary>
public class StubSendContext<T> :
    PublishContext<T>,
    TransportSendContext
    where T : class
{
    public StubSendContext(T message, Uri? destinationAddress, Uri? sourceAddress, Guid? conversationId)
    {
        Message = message;
        DestinationAddress = destinationAddress;
        SourceAddress = sourceAddress;
        ConversationId = conversationId ?? NewId();
        MessageId = NewId();
    }

    public T Message { get; }
    public Uri? DestinationAddress { get; set; }
    public Uri? SourceAddress { get; set; }
    public Uri? ResponseAddress { get; set; }
    public Uri? FaultAddress { get; set; }
    public Guid? MessageId { get; set; }
    public Guid? RequestId { get; set; }
    public Guid? ConversationId { get; set; }
    public Guid? CorrelationId { get; set; }
    public Guid? InitiatorId { get; set; }
    public TimeSpan? TimeToLive { get; set; }
    public ContentType? ContentType { get; set; }
    public string[] SupportedMessageTypes { get; set; } = [];
    public IMessageSerializer Serializer { get; set; } = null!;
    public SendHeaders Headers { get; } = new StubHeaders();
    public Dictionary<string, object> Properties { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Keeps the properties beside the headers, as a transport carries them with the message.
    /// </summary>
    public void ReadPropertiesFrom(IReadOnlyDictionary<string, object> properties)
    {
        foreach (var property in properties)
            Properties[property.Key] = property.Value;
    }

    public StubEnvelope ToEnvelope(Func<object, Task>? respond = null)
    {
        return new StubEnvelope(SourceAddress, DestinationAddress, ConversationId ?? NewId(), DateTime.UtcNow, respond);
    }

    static Guid NewId() => Guid.NewGuid();
}
