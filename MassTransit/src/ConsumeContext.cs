namespace MassTransit;


/// <summary>
/// A message being consumed; what the consumer publishes, sends or responds goes out in the same
/// conversation.
/// </summary>
public interface ConsumeContext<out T> :
    IPublishEndpoint
    where T : class
{
    T Message { get; }
    CancellationToken CancellationToken { get; }
    ReceiveContext ReceiveContext { get; }
    DateTime? SentTime { get; }
    Uri? SourceAddress { get; }
    Uri? DestinationAddress { get; }
    Guid? ConversationId { get; }

    Task Send<TMessage>(Uri destinationAddress, TMessage message, CancellationToken cancellationToken = default)
        where TMessage : class;

    Task RespondAsync<TResponse>(TResponse message)
        where TResponse : class;
}
