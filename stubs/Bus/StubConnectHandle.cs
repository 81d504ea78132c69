// Stand-in for the library's missing bus runtime: an in-process bus for the dashboard, the example and the tests.
namespace Stubs.Bus;

using MassTransit;


public class StubConnectHandle :
    ConnectHandle
{
    readonly Action _disconnect;

    public StubConnectHandle(Action disconnect)
    {
        _disconnect = disconnect;
    }

    public void Dispose()
    {
        _disconnect();
    }
}
