/*
 * The event that moves an order from Submitted to Accepted in OrderStateMachine.
 */
namespace Example.Orders;


public record OrderAccepted(Guid OrderId);
