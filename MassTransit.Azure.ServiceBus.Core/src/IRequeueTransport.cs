namespace MassTransit.AzureServiceBusTransport;


/// <summary>
/// Moves messages between the queue types of a queue.
/// </summary>
public interface IRequeueTransport
{
    Task<RequeueTransportResult> Requeue(RequeueTransportSpecification specification, CancellationToken cancellationToken);
}
