/*
 * Exposes the address a message arrived on; SubmitOrderConsumer builds a send address from it.
 */
namespace MassTransit;


public interface ReceiveContext
{
    Uri InputAddress { get; }
}
