/*
 * Lets observers of the bus and of endpoint configuration be connected.
 */
namespace MassTransit;


public interface IBusFactoryConfigurator
{
    ConnectHandle ConnectBusObserver(IBusObserver observer);

    ConnectHandle ConnectEndpointConfigurationObserver(IEndpointConfigurationObserver observer);
}
