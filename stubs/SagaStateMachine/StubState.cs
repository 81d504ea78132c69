// Stand-in for the library's missing saga state machine engine: states, events and transitions, and the graph they make.
namespace Stubs.SagaStateMachine;


/// <summary>
/// A state of a state machine; an instance is in the state whose name it holds.
/// </summary>
public class StubState
{
    public StubState(string name)
    {
        Name = name;
    }

    public string Name { get; }
}
