// Stand-in for the library's missing bus runtime: an in-process bus for the dashboard, the example and the tests.
namespace Stubs.Bus;

using MassTransit;
using MassTransit.AzureServiceBusTransport.Configuration;
using MassTransit.Configuration;


public class StubBusConfigurator :
    IBusFactoryConfigurator
{
    readonly List<IBusObserver> _busObservers = new();
    readonly List<IEndpointConfigurationObserver> _endpointConfigurationObservers = new();
    readonly List<StubReceiveEndpointConfigurator> _endpoints = new();

    /// <summary>
    /// The address of the host; receive endpoints are addressed below it.
    /// </summary>
    public Uri HostAddress { get; set; } = new("loopback://localhost/");

    /// <summary>
    /// The transport host the bus is connected to, whose metadata the dashboard explores.
    /// </summary>
    public IHostConfiguration? HostConfiguration { get; private set; }

    public IReadOnlyList<IBusObserver> BusObservers => _busObservers;
    public IReadOnlyList<IEndpointConfigurationObserver> EndpointConfigurationObservers => _endpointConfigurationObservers;
    public IReadOnlyList<StubReceiveEndpointConfigurator> Endpoints => _endpoints;

    public ConnectHandle ConnectBusObserver(IBusObserver observer)
    {
        _busObservers.Add(observer);

        return new StubConnectHandle(() => _busObservers.Remove(observer));
    }

    public ConnectHandle ConnectEndpointConfigurationObserver(IEndpointConfigurationObserver observer)
    {
        _endpointConfigurationObservers.Add(observer);

        return new StubConnectHandle(() => _endpointConfigurationObservers.Remove(observer));
    }

    /// <summary>
    /// Connects the bus to an Azure Service Bus namespace; call it before the receive endpoints, which
    /// are addressed below the namespace.
    /// </summary>
    public void UsingServiceBus(IServiceBusHostConfiguration hostConfiguration)
    {
        HostConfiguration = hostConfiguration;
        HostAddress = hostConfiguration.Settings.ServiceUri;
    }

    public void ReceiveEndpoint(string queueName, Action<StubReceiveEndpointConfigurator> configure)
    {
        var configurator = new StubReceiveEndpointConfigurator(this, queueName);
        configure(configurator);

        _endpoints.Add(configurator);
    }
}
