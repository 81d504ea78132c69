/*
 * The command SubmitOrderConsumer handles; a quantity of zero or less faults.
 */
namespace Example.Orders;


public record SubmitOrder(Guid OrderId, int Quantity);
