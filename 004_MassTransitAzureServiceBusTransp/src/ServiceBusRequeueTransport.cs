namespace MassTransit.AzureServiceBusTransport;

using Configuration;
using Metadata;


public class ServiceBusRequeueTransport :
    IRequeueTransport
{
    readonly IServiceBusHostConfiguration _hostConfiguration;
    readonly ServiceBusQueueMetadataCache _queueCache;

    public ServiceBusRequeueTransport(IServiceBusHostConfiguration hostConfiguration, ServiceBusQueueMetadataCache queueCache)
    {
        _hostConfiguration = hostConfiguration;
        _queueCache = queueCache;
    }

    public Task<RequeueTransportResult> Requeue(RequeueTransportSpecification specification, CancellationToken cancellationToken)
    {
        throw new NotImplementedException();
    }
}
