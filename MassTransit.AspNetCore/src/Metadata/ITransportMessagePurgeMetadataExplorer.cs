namespace MassTransit.Metadata;


/// <summary>
/// A transport explorer that can delete a single message.
/// </summary>
public interface ITransportMessagePurgeMetadataExplorer
{
    Task<int> PurgeMessage(long messageDeliveryId, CancellationToken cancellationToken = default);
}
