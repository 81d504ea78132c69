namespace MassTransit.SqlTransport;

using Configuration;


public interface ISqlHostConfiguration :
    IHostConfiguration
{
    IConnectionContextSupervisor ConnectionContextSupervisor { get; }

    /// <summary>
    /// Runs the callback under the host's retry policy, until it succeeds, the policy gives up, or
    /// either token is canceled.
    /// </summary>
    Task Retry(Func<Task> callback, CancellationToken cancellationToken, CancellationToken stoppingToken);
}
