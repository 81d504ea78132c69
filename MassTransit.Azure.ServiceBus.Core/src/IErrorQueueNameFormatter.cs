/*
 * Maps a queue name to the name of its error queue.
 */
namespace MassTransit.AzureServiceBusTransport;


public interface IErrorQueueNameFormatter
{
    string FormatErrorQueueName(string queueName);
}
