/*
 * Follows a bus through creation, start and stop, with a faulted callback for each stage; the
 * creation callbacks are synchronous.
 */
namespace MassTransit;


public interface IBusObserver
{
    void PostCreate(IBus bus);

    void CreateFaulted(Exception exception);

    Task PreStart(IBus bus);

    Task PostStart(IBus bus, Task<BusReady> busReady);

    Task StartFaulted(IBus bus, Exception exception);

    Task PreStop(IBus bus);

    Task PostStop(IBus bus);

    Task StopFaulted(IBus bus, Exception exception);
}
