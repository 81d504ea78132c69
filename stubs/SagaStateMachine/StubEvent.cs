// Stand-in for the library's missing saga state machine engine: states, events and transitions, and the graph they make.
namespace Stubs.SagaStateMachine;

using MassTransit;


/// <summary>
/// An event of a state machine, raised by a message of its message type.
/// </summary>
public abstract class StubEvent :
    Event
{
    protected StubEvent(string name, Type messageType)
    {
        Name = name;
        MessageType = messageType;
    }

    public Type MessageType { get; }
    public string Name { get; }
}
