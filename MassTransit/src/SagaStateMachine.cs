namespace MassTransit;

using SagaStateMachine;


/// <summary>
/// A state machine whose instances are saga instances.
/// </summary>
public interface SagaStateMachine<TInstance>
    where TInstance : class, SagaStateMachineInstance
{
    /// <summary>
    /// The states and events of the machine as vertices, with an edge for each way between them.
    /// </summary>
    StateMachineGraph GetGraph();
}
