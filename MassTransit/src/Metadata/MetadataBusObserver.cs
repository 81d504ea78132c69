/*
 * Records bus lifecycle facts into a shared BusMetadata. It stores the configured time once the
 * bus is created and the start time after starting, plus the host address and properties when
 * start succeeded. Every other lifecycle callback leaves the metadata untouched.
 */
namespace MassTransit.Metadata
{
    using System;
    using System.Threading.Tasks;


    public class MetadataBusObserver :
        IBusObserver
    {
        readonly BusMetadata _metadata;

        public MetadataBusObserver(BusMetadata metadata)
        {
            _metadata = metadata;
        }

        public void PostCreate(IBus bus)
        {
            // DateTimeOffset.Now stores local time along with its UTC offset.
            _metadata.Configured = DateTimeOffset.Now;
        }

        public void CreateFaulted(Exception exception)
        {
        }

        public Task PreStart(IBus bus)
        {
            return Task.CompletedTask;
        }

        public async Task PostStart(IBus bus, Task<BusReady> busReady)
        {
            // The start time is recorded whether or not the bus actually became ready.
            _metadata.Started = DateTimeOffset.Now;

            // The status is checked before awaiting, so a faulted, canceled or unfinished busReady
            // task does not throw or block here. In those cases the host details are simply left
            // unset.
            if (busReady.Status == TaskStatus.RanToCompletion)
            {
                var ready = await busReady.ConfigureAwait(false);

                _metadata.HostAddress = ready.Host.HostAddress;
                _metadata.HostProperties = ready.Host.HostProperties;
            }
        }

        public Task StartFaulted(IBus bus, Exception exception)
        {
            return Task.CompletedTask;
        }

        public Task PreStop(IBus bus)
        {
            return Task.CompletedTask;
        }

        public Task PostStop(IBus bus)
        {
            return Task.CompletedTask;
        }

        public Task StopFaulted(IBus bus, Exception exception)
        {
            return Task.CompletedTask;
        }
    }
}
