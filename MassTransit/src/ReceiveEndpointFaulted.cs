/*
 * Declares no members; only the type itself carries meaning.
 */
namespace MassTransit;


public interface ReceiveEndpointFaulted
{
}
