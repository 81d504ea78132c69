namespace MassTransit.AzureServiceBusTransport;

using Azure.Messaging.ServiceBus.Administration;


public static class Defaults
{
    /// <summary>
    /// The options a queue of this name is created with.
    /// </summary>
    public static CreateQueueOptions GetCreateQueueOptions(string queueName)
    {
        return new CreateQueueOptions(queueName);
    }
}
