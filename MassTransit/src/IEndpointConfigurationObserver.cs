/*
 * Is handed a receive endpoint configurator under its own concrete type T.
 */
namespace MassTransit;


public interface IEndpointConfigurationObserver
{
    void EndpointConfigured<T>(T configurator)
        where T : IReceiveEndpointConfigurator;
}
