// Stand-in for the library's missing bus runtime: an in-process bus for the dashboard, the example and the tests.
namespace Stubs.Bus;

using MassTransit;
using MassTransit.Configuration;
using MassTransit.Metadata;
using MassTransit.Transports;


/// <summary>
/// The in-process bus. Creating it adds it to the metadata explorer and configures its receive
/// endpoints; a published message goes to every endpoint that consumes its type, a sent message to the
/// endpoint at its destination address.
/// </summary>
public class StubBus :
    MassTransitBus,
    IBusInstance
{
    readonly StubBusConfigurator _configurator;
    readonly List<StubReceiveEndpoint> _endpoints = new();

    public StubBus(StubBusConfigurator configurator)
    {
        _configurator = configurator;
    }

    public Uri HostAddress => _configurator.HostAddress;
    public IHostConfiguration HostConfiguration => _configurator.HostConfiguration!;

    public void Create(BusMetadataExplorer explorer, IServiceProvider provider)
    {
        explorer.AddBus(_configurator, new StubBusRegistrationContext(provider));

        foreach (var endpointConfigurator in _configurator.Endpoints)
        {
            foreach (var observer in _configurator.EndpointConfigurationObservers)
                observer.EndpointConfigured(endpointConfigurator);

            var endpoint = new StubReceiveEndpoint(this, endpointConfigurator);
            endpointConfigurator.Apply(endpoint, provider);

            _endpoints.Add(endpoint);
        }

        foreach (var observer in _configurator.BusObservers)
            observer.PostCreate(this);
    }

    public async Task Start()
    {
        foreach (var observer in _configurator.BusObservers)
            await observer.PreStart(this).ConfigureAwait(false);

        foreach (var endpoint in _endpoints)
            await endpoint.Start().Ready.ConfigureAwait(false);

        BusReady ready = new StubBusReady(HostAddress);
        foreach (var observer in _configurator.BusObservers)
            await observer.PostStart(this, Task.FromResult(ready)).ConfigureAwait(false);
    }

    public async Task Stop()
    {
        foreach (var observer in _configurator.BusObservers)
            await observer.PreStop(this).ConfigureAwait(false);

        foreach (var endpoint in _endpoints)
            await endpoint.Stop().ConfigureAwait(false);

        foreach (var observer in _configurator.BusObservers)
            await observer.PostStop(this).ConfigureAwait(false);
    }

    public override Task Publish<T>(T message, CancellationToken cancellationToken = default)
    {
        return Publish(message, new StubEnvelope(HostAddress, GetPublishAddress<T>(), Guid.NewGuid(), DateTime.UtcNow));
    }

    /// <summary>
    /// Hands the message to each endpoint that consumes its type; as on a broker, delivery happens after
    /// the publish returns.
    /// </summary>
    public Task Publish<T>(T message, StubEnvelope envelope)
        where T : class
    {
        foreach (var endpoint in _endpoints.Where(x => x.Consumes(typeof(T))))
            _ = Task.Run(() => endpoint.Deliver(message, envelope));

        return Task.CompletedTask;
    }

    public Task Send<T>(T message, StubEnvelope envelope)
        where T : class
    {
        var endpoint = _endpoints.FirstOrDefault(x => x.InputAddress == envelope.DestinationAddress)
            ?? throw new InvalidOperationException($"No receive endpoint at {envelope.DestinationAddress}");

        _ = Task.Run(() => endpoint.Deliver(message, envelope));

        return Task.CompletedTask;
    }

    /// <summary>
    /// Sends a message that is already serialized: the send pipe fills in a fresh send context (addresses,
    /// ids, headers, serializer), and the body its serializer gives goes, as bytes, to the endpoint at the
    /// destination address that the pipe leaves.
    /// </summary>
    public async Task<StubSendContext<byte[]>> Send(Uri destinationAddress, IPipe<SendContext> pipe)
    {
        var context = new StubSendContext<byte[]>([], destinationAddress, HostAddress, null);
        await pipe.Send(context).ConfigureAwait(false);

        await Send(context.Serializer.GetMessageBody(context).GetBytes(), context.ToEnvelope()).ConfigureAwait(false);

        return context;
    }

    /// <summary>
    /// Messages of a type are published to an address named for the type, below the host.
    /// </summary>
    public Uri GetPublishAddress<T>()
    {
        return new Uri(HostAddress, $"{typeof(T).Namespace}/{typeof(T).Name}");
    }
}
