/*
 * The message that SubmitOrderConsumer sends to the order-audit address.
 */
namespace Example.Orders;


public record AuditOrder(Guid OrderId);
