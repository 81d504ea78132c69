// Stand-in for the library's missing bus runtime: an in-process bus for the dashboard, the example and the tests.
namespace Stubs.Bus;

using MassTransit;


public class StubReceiveEndpointEvent :
    ReceiveEndpointReady,
    ReceiveEndpointStopping,
    ReceiveEndpointCompleted,
    ReceiveEndpointFaulted
{
    public StubReceiveEndpointEvent(IReceiveEndpoint receiveEndpoint, bool isStarted, long deliveryCount, long concurrentDeliveryCount)
    {
        ReceiveEndpoint = receiveEndpoint;
        IsStarted = isStarted;
        DeliveryCount = deliveryCount;
        ConcurrentDeliveryCount = concurrentDeliveryCount;
    }

    public IReceiveEndpoint ReceiveEndpoint { get; }
    public bool IsStarted { get; }
    public long DeliveryCount { get; }
    public long ConcurrentDeliveryCount { get; }
}
