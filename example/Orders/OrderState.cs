/*
 * The saga instance of OrderStateMachine, holding a CorrelationId and its current state as text.
 */
namespace Example.Orders;

using Stubs.SagaStateMachine;


public class OrderState :
    IStubStateMachineInstance
{
    public Guid CorrelationId { get; set; }
    public string CurrentState { get; set; } = null!;
}
