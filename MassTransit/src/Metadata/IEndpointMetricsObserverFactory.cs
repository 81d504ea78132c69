namespace MassTransit.Metadata;


/// <summary>
/// Creates the observers that measure what a receive endpoint receives, publishes and sends.
/// </summary>
public interface IEndpointMetricsObserverFactory
{
    IReceiveObserver CreateReceiveObserver(BusMetadata busMetadata, ReceiveEndpointMetadata endpointMetadata);

    IPublishObserver CreatePublishObserver(BusMetadata busMetadata, ReceiveEndpointMetadata endpointMetadata);

    ISendObserver CreateSendObserver(BusMetadata busMetadata, ReceiveEndpointMetadata endpointMetadata);
}
