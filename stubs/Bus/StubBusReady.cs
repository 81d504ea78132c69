// Stand-in for the library's missing bus runtime: an in-process bus for the dashboard, the example and the tests.
namespace Stubs.Bus;

using MassTransit;


public class StubBusReady :
    BusReady,
    HostReady
{
    public StubBusReady(Uri hostAddress)
    {
        HostAddress = hostAddress;
        HostProperties = new Dictionary<string, string> { ["transport"] = "in-process" };
    }

    public HostReady Host => this;
    public Uri HostAddress { get; }
    public IReadOnlyDictionary<string, string> HostProperties { get; }
}
