/*
 * Exposes an endpoint's input address with its optional prefetch count and concurrent message
 * limit. It also connects observers of the endpoint itself and of the consumers, sagas, handlers
 * and activities configured on it.
 */
namespace MassTransit;


public interface IReceiveEndpointConfigurator
{
    Uri InputAddress { get; }
    int? PrefetchCount { get; }
    int? ConcurrentMessageLimit { get; }

    ConnectHandle ConnectReceiveEndpointObserver(IReceiveEndpointObserver observer);

    ConnectHandle ConnectConsumerConfigurationObserver(IConsumerConfigurationObserver observer);

    ConnectHandle ConnectSagaConfigurationObserver(ISagaConfigurationObserver observer);

    ConnectHandle ConnectHandlerConfigurationObserver(IHandlerConfigurationObserver observer);

    ConnectHandle ConnectActivityConfigurationObserver(IActivityConfigurationObserver observer);
}
