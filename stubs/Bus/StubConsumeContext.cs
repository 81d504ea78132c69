// Stand-in for the library's missing bus runtime: an in-process bus for the dashboard, the example and the tests.
namespace Stubs.Bus;

using MassTransit;


/// <summary>
/// A message being consumed on an endpoint; what it publishes or sends goes out from that endpoint, in
/// the same conversation, with the endpoint's publish and send observers told.
/// </summary>
public class StubConsumeContext<T> :
    ConsumeContext<T>
    where T : class
{
    readonly StubBus _bus;
    readonly StubReceiveEndpoint _endpoint;
    readonly StubEnvelope _envelope;

    public StubConsumeContext(StubBus bus, StubReceiveEndpoint endpoint, ReceiveContext receiveContext, T message, StubEnvelope envelope)
    {
        _bus = bus;
        _endpoint = endpoint;
        _envelope = envelope;
        ReceiveContext = receiveContext;
        Message = message;
    }

    public T Message { get; }
    /// <summary>
    /// This stub always gives None, whereas MassTransit's consume context carries the receive's
    /// cancellation token; the Publish and Send below also ignore their token argument.
    /// </summary>
    public CancellationToken CancellationToken => CancellationToken.None;
    public ReceiveContext ReceiveContext { get; }
    public DateTime? SentTime => _envelope.SentTime;
    public Uri? SourceAddress => _envelope.SourceAddress;
    public Uri? DestinationAddress => _envelope.DestinationAddress;
    public Guid? ConversationId => _envelope.ConversationId;

    public async Task Publish<TMessage>(TMessage message, CancellationToken cancellationToken = default)
        where TMessage : class
    {
        var context = new StubSendContext<TMessage>(message, _bus.GetPublishAddress<TMessage>(), _endpoint.InputAddress, _envelope.ConversationId);

        foreach (var observer in _endpoint.PublishObservers)
            await observer.PrePublish(context).ConfigureAwait(false);
        try
        {
            await _bus.Publish(message, context.ToEnvelope()).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            foreach (var observer in _endpoint.PublishObservers)
                await observer.PublishFault(context, exception).ConfigureAwait(false);

            throw;
        }

        foreach (var observer in _endpoint.PublishObservers)
            await observer.PostPublish(context).ConfigureAwait(false);
    }

    public async Task Send<TMessage>(Uri destinationAddress, TMessage message, CancellationToken cancellationToken = default)
        where TMessage : class
    {
        var context = new StubSendContext<TMessage>(message, destinationAddress, _endpoint.InputAddress, _envelope.ConversationId);

        foreach (var observer in _endpoint.SendObservers)
            await observer.PreSend(context).ConfigureAwait(false);
        try
        {
            await _bus.Send(message, context.ToEnvelope()).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            foreach (var observer in _endpoint.SendObservers)
                await observer.SendFault(context, exception).ConfigureAwait(false);

            throw;
        }

        foreach (var observer in _endpoint.SendObservers)
            await observer.PostSend(context).ConfigureAwait(false);
    }

    /// <summary>
    /// This stub throws when there is no responder, whereas MassTransit publishes the response when
    /// the message has no response address.
    /// </summary>
    public Task RespondAsync<TResponse>(TResponse message)
        where TResponse : class
    {
        if (_envelope.Respond == null)
            throw new InvalidOperationException("The message is not a request, so there is nobody to respond to");

        return _envelope.Respond(message);
    }
}
