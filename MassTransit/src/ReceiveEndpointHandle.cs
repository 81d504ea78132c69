/*
 * A handle to a receive endpoint whose Ready task completes with the endpoint's ready state.
 */
namespace MassTransit;


public interface ReceiveEndpointHandle
{
    Task<ReceiveEndpointReady> Ready { get; }
}
