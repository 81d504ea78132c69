/*
 * Gives the live endpoint and whether it started, the same fields that ReceiveEndpointMetadata
 * records.
 */
namespace MassTransit;


public interface ReceiveEndpointReady
{
    IReceiveEndpoint ReceiveEndpoint { get; }
    bool IsStarted { get; }
}
