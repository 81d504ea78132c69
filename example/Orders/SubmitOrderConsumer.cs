namespace Example.Orders;

using MassTransit;


/// <summary>
/// Accepts an order with a positive quantity: publishes that it was submitted and sends it to be
/// audited. Any other quantity faults.
/// </summary>
[Consumer]
public class SubmitOrderConsumer :
    IConsumer
{
    public async Task Consume(ConsumeContext<SubmitOrder> context)
    {
        if (context.Message.Quantity <= 0)
            throw new ArgumentOutOfRangeException(nameof(context.Message.Quantity), "An order needs a positive quantity");

        await context.Publish(new OrderSubmitted(context.Message.OrderId, context.Message.Quantity));
        await context.Send(new Uri(context.ReceiveContext.InputAddress, "order-audit"), new AuditOrder(context.Message.OrderId));
    }
}
