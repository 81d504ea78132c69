/*
 * Supplies BusMetadata with a factory for each receive endpoint being configured, keyed by that
 * endpoint's name. When the factory runs, it builds the endpoint's metadata from the configurator.
 * It then connects one EndpointMetadataObserver that fills the metadata in as the endpoint's
 * consumers, sagas, handlers and activities are configured.
 */
namespace MassTransit.Metadata
{
    using Configuration;
    using Transports;


    public class MetadataEndpointConfigurationObserver :
        IEndpointConfigurationObserver
    {
        readonly BusMetadata _busMetadata;
        readonly IEndpointMetricsObserverFactory _metricsObserverFactory;

        public MetadataEndpointConfigurationObserver(BusMetadata busMetadata, IEndpointMetricsObserverFactory metricsObserverFactory = null)
        {
            _busMetadata = busMetadata;
            _metricsObserverFactory = metricsObserverFactory;
        }

        public void EndpointConfigured<T>(T configurator)
            where T : IReceiveEndpointConfigurator
        {
            // When the input address yields no endpoint name, the fallback name "unknown" is used,
            // so all such endpoints share one name.
            var endpointName = configurator.InputAddress.GetEndpointName() ?? "unknown";

            _busMetadata.GetEndpoint(endpointName, _ =>
            {
                // The prefetch count and concurrency limit are read here, so changes made to the
                // configurator after this call are not reflected.
                var metadata = new ReceiveEndpointMetadata
                {
                    Name = endpointName,
                    InputAddress = configurator.InputAddress,
                    PrefetchCount = configurator.PrefetchCount,
                    ConcurrentMessageLimit = configurator.ConcurrentMessageLimit,
                };

                // A single observer serves all five configuration event sources, so they all write
                // into the same metadata object.
                var observer = new EndpointMetadataObserver(_busMetadata, metadata, _metricsObserverFactory);

                configurator.ConnectReceiveEndpointObserver(observer);
                configurator.ConnectConsumerConfigurationObserver(observer);
                configurator.ConnectSagaConfigurationObserver(observer);
                configurator.ConnectHandlerConfigurationObserver(observer);
                configurator.ConnectActivityConfigurationObserver(observer);

                return metadata;
            });
        }
    }
}
