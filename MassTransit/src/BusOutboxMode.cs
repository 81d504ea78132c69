/*
 * Lists the bus outbox modes, with Disabled as the zero default.
 */
namespace MassTransit;


public enum BusOutboxMode
{
    Disabled = 0,
    Scoped = 1
}
