// Stand-in for the library's missing bus runtime: an in-process bus for the dashboard, the example and the tests.
namespace Stubs.Bus;

using MassTransit;


public class StubBusRegistrationContext :
    IBusRegistrationContext
{
    readonly IServiceProvider _provider;

    public StubBusRegistrationContext(IServiceProvider provider)
    {
        _provider = provider;
    }

    public object? GetService(Type serviceType)
    {
        return _provider.GetService(serviceType);
    }

    public Type GetBusType()
    {
        return typeof(IBus);
    }
}
