/*
 * Buffers dashboard telemetry events between many producers and one reader in a bounded queue that
 * drops the oldest entries when full. It keeps a thread-safe count of every discarded event.
 */
namespace MassTransit.AspNetCore.Services;

using System.Threading.Channels;
using Microsoft.Extensions.Options;


public class DashboardTelemetryChannel :
    IDashboardTelemetrySink
{
    readonly Channel<DashboardTelemetryEvent> _channel;
    long _droppedEvents;

    public DashboardTelemetryChannel(IOptions<MassTransitDashboardOptions> options)
    {
        // The configured capacity is raised to at least 1024, so a setting of 500 yields 1024
        // while 5000 stays 5000.
        var capacity = Math.Max(options.Value.Telemetry.ChannelCapacity, 1024);
        // When the buffer is full, the oldest event is dropped and counted so the newest can be
        // written. Producers are never blocked.
        _channel = Channel.CreateBounded<DashboardTelemetryEvent>(new BoundedChannelOptions(capacity)
        {
            SingleReader = true,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.DropOldest,
            AllowSynchronousContinuations = false
        }, _ => Interlocked.Increment(ref _droppedEvents));
    }

    public ChannelReader<DashboardTelemetryEvent> Reader => _channel.Reader;

    public long DroppedEvents => Interlocked.Read(ref _droppedEvents);

    public bool TryWrite(DashboardTelemetryEvent telemetryEvent)
    {
        if (_channel.Writer.TryWrite(telemetryEvent))
            return true;

        // A write the channel refuses is also counted as dropped, so DroppedEvents covers both
        // paths.
        Interlocked.Increment(ref _droppedEvents);
        return false;
    }
}
