/*
 * Reports how many messages one requeue moved.
 */
namespace MassTransit.AzureServiceBusTransport;


public class RequeueTransportResult
{
    public int MovedCount { get; set; }
}
