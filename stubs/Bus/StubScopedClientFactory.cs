// Stand-in for the library's missing bus runtime: an in-process bus for the dashboard, the example and the tests.
namespace Stubs.Bus;

using MassTransit;


public class StubScopedClientFactory :
    IScopedClientFactory
{
    readonly StubBus _bus;

    public StubScopedClientFactory(StubBus bus)
    {
        _bus = bus;
    }

    public IRequestClient<T> CreateRequestClient<T>(RequestTimeout timeout = default)
        where T : class
    {
        return new StubRequestClient<T>(_bus, timeout.Value > TimeSpan.Zero ? timeout.Value : TimeSpan.FromSeconds(30));
    }
}
