// Stand-in for the library's missing bus runtime: an in-process bus for the dashboard, the example and the tests.
namespace Stubs.Bus;

using MassTransit.Logging;
using MassTransit.Metadata;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;


/// <summary>
/// Creates and starts the bus with the host, and stops it with the host.
/// </summary>
public class StubBusHostedService :
    IHostedService
{
    readonly StubBus _bus;
    readonly BusMetadataExplorer _explorer;
    readonly ILoggerFactory _loggerFactory;
    readonly IServiceProvider _provider;

    public StubBusHostedService(StubBus bus, BusMetadataExplorer explorer, IServiceProvider provider, ILoggerFactory loggerFactory)
    {
        _bus = bus;
        _explorer = explorer;
        _provider = provider;
        _loggerFactory = loggerFactory;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        LogContext.ConfigureCurrentLogContext(_loggerFactory);

        _bus.Create(_explorer, _provider);

        return _bus.Start();
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return _bus.Stop();
    }
}
