/*
 * The event that SubmitOrderConsumer publishes, which starts an order in OrderStateMachine.
 */
namespace Example.Orders;


public record OrderSubmitted(Guid OrderId, int Quantity);
