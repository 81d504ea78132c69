// Stand-in for the library's missing bus runtime: an in-process bus for the dashboard, the example and the tests.
namespace Stubs.Bus;

using MassTransit;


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

    public void ReceiveEndpoint(string queueName, Action<StubReceiveEndpointConfigurator> configure)
    {
        var configurator = new StubReceiveEndpointConfigurator(this, queueName);
        configure(configurator);

        _endpoints.Add(configurator);
    }
}
