namespace MassTransit;


/// <summary>
/// A receive endpoint of a running bus, which can be stopped and started again.
/// </summary>
public interface IReceiveEndpoint
{
    ConnectHandle ConnectReceiveObserver(IReceiveObserver observer);

    ConnectHandle ConnectPublishObserver(IPublishObserver observer);

    ConnectHandle ConnectSendObserver(ISendObserver observer);

    ReceiveEndpointHandle Start(CancellationToken cancellationToken = default);

    Task Stop(CancellationToken cancellationToken = default);
}
