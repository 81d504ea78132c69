// Stand-in for the library's missing saga state machine engine: states, events and transitions, and the graph they make.
namespace Stubs.SagaStateMachine;

using MassTransit;


/// <summary>
/// A state machine instance: found by its correlation id, and in the state named by <see cref="CurrentState" />.
/// </summary>
public interface IStubStateMachineInstance :
    SagaStateMachineInstance
{
    Guid CorrelationId { get; set; }
    string CurrentState { get; set; }
}
