namespace MassTransit.AzureServiceBusTransport;


/// <summary>
/// "orders" has its skipped messages in "orders_skipped".
/// </summary>
public class DefaultDeadLetterQueueNameFormatter :
    IDeadLetterQueueNameFormatter
{
    public string FormatDeadLetterQueueName(string queueName)
    {
        return queueName + "_skipped";
    }
}
