namespace MassTransit;


/// <summary>
/// Completes when a started bus is ready, with the host it is connected to.
/// </summary>
public interface BusReady
{
    HostReady Host { get; }
}
