/*
 * Delivery counters reported for a receive endpoint, the same pair that ReceiveEndpointMetadata
 * holds.
 */
namespace MassTransit;


public interface ReceiveEndpointCompleted
{
    long DeliveryCount { get; }
    long ConcurrentDeliveryCount { get; }
}
