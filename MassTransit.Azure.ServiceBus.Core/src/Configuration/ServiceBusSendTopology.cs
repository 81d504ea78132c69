namespace MassTransit.AzureServiceBusTransport.Configuration;


/// <summary>
/// How the error and dead-letter queues of a queue are named.
/// </summary>
public class ServiceBusSendTopology
{
    public IErrorQueueNameFormatter ErrorQueueNameFormatter { get; set; } = new DefaultErrorQueueNameFormatter();
    public IDeadLetterQueueNameFormatter DeadLetterQueueNameFormatter { get; set; } = new DefaultDeadLetterQueueNameFormatter();
}
