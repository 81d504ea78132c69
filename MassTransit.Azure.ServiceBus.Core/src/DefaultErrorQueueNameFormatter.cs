namespace MassTransit.AzureServiceBusTransport;


/// <summary>
/// "orders" has its faults in "orders_error".
/// </summary>
public class DefaultErrorQueueNameFormatter :
    IErrorQueueNameFormatter
{
    public string FormatErrorQueueName(string queueName)
    {
        return queueName + "_error";
    }
}
