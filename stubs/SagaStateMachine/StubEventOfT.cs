// Stand-in for the library's missing saga state machine engine: states, events and transitions, and the graph they make.
namespace Stubs.SagaStateMachine;


/// <summary>
/// An event raised by a message of type <typeparamref name="TMessage" />, which names the instance it is
/// for by its correlation id.
/// </summary>
public class StubEvent<TMessage> :
    StubEvent
    where TMessage : class
{
    readonly Func<TMessage, Guid> _correlationId;

    public StubEvent(string name, Func<TMessage, Guid> correlationId)
        : base(name, typeof(TMessage))
    {
        _correlationId = correlationId;
    }

    public Guid GetCorrelationId(TMessage message)
    {
        return _correlationId(message);
    }
}
