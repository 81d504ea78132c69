/*
 * Is told when an endpoint is ready, stopping, completed or faulted.
 */
namespace MassTransit;


public interface IReceiveEndpointObserver
{
    Task Ready(ReceiveEndpointReady ready);

    Task Stopping(ReceiveEndpointStopping stopping);

    Task Completed(ReceiveEndpointCompleted completed);

    Task Faulted(ReceiveEndpointFaulted faulted);
}
