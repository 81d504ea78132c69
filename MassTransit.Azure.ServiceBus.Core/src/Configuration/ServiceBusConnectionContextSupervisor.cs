namespace MassTransit.AzureServiceBusTransport.Configuration;


/// <summary>
/// Signals that the connection to the namespace is being stopped.
/// </summary>
public class ServiceBusConnectionContextSupervisor
{
    readonly CancellationTokenSource _stopping = new();

    public CancellationToken Stopping => _stopping.Token;

    public void Stop()
    {
        _stopping.Cancel();
    }
}
