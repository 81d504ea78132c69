namespace MassTransit;


public interface ConsumeContext<out T>
    where T : class
{
    T Message { get; }
    CancellationToken CancellationToken { get; }
    ReceiveContext ReceiveContext { get; }
    DateTime? SentTime { get; }
    Uri? SourceAddress { get; }
    Uri? DestinationAddress { get; }
    Guid? ConversationId { get; }
}
