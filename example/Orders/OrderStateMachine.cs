/*
 * Declares two states and two events, and both events correlate by OrderId.
 */
namespace Example.Orders;

using Stubs.SagaStateMachine;


/// <summary>
/// An order is submitted, then accepted.
/// </summary>
public class OrderStateMachine :
    StubStateMachine<OrderState>
{
    /// <summary>
    /// Property initializers run before this constructor body, so the states and events used here
    /// are already set.
    /// </summary>
    public OrderStateMachine()
    {
        Initially(OrderSubmitted, Submitted);
        // OrderAccepted moves only an order that is already in Submitted.
        During(Submitted, OrderAccepted, Accepted);
    }

    public StubState Submitted { get; } = new("Submitted");
    public StubState Accepted { get; } = new("Accepted");

    public StubEvent<OrderSubmitted> OrderSubmitted { get; } = new(nameof(OrderSubmitted), x => x.OrderId);
    public StubEvent<OrderAccepted> OrderAccepted { get; } = new(nameof(OrderAccepted), x => x.OrderId);
}
