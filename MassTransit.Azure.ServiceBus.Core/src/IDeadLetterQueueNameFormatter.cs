/*
 * Maps a queue name to the name of its dead-letter queue.
 */
namespace MassTransit.AzureServiceBusTransport;


public interface IDeadLetterQueueNameFormatter
{
    string FormatDeadLetterQueueName(string queueName);
}
