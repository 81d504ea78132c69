namespace MassTransit.SqlTransport;


/// <summary>
/// Hands a connection to each pipe sent to it, until the transport stops.
/// </summary>
public interface IConnectionContextSupervisor
{
    CancellationToken Stopping { get; }

    Task Send(IPipe<ConnectionContext> pipe, CancellationToken cancellationToken);
}
