namespace MassTransit.Metadata;


/// <summary>
/// A transport explorer that can requeue the messages of a fault group.
/// </summary>
public interface ITransportMessageRequeueMetadataExplorer
{
    Task<int> RequeueMessages(FaultGroupActionSpecification specification, CancellationToken cancellationToken = default);
}
