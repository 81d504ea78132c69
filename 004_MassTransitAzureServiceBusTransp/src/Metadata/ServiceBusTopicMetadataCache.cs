namespace MassTransit.AzureServiceBusTransport.Metadata;

using MassTransit.AzureServiceBusTransport.Configuration;


public class ServiceBusTopicMetadataCache
{
    readonly IServiceBusHostConfiguration _hostConfiguration;

    public ServiceBusTopicMetadataCache(IServiceBusHostConfiguration hostConfiguration)
    {
        _hostConfiguration = hostConfiguration;
    }

    public Task<int> GetTopicCount(CancellationToken cancellationToken) => throw new NotImplementedException();

    public Task<List<SourceMetadata>> GetTopics(int offset, int count, CancellationToken cancellationToken) => throw new NotImplementedException();

    public Task<IEnumerable<SourceMetadata>> GetTopics(CancellationToken cancellationToken) => throw new NotImplementedException();

    public Task<SourceMetadata> Get(string topicName, CancellationToken cancellationToken) => throw new NotImplementedException();

    public SourceMetadata? GetCached(string topicName) => throw new NotImplementedException();
}
