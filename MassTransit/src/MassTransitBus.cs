namespace MassTransit;


/// <summary>
/// The base of the bus that a bus runtime creates; it ties a bus to this assembly and its build stamp.
/// </summary>
public abstract class MassTransitBus :
    IBus
{
    public abstract Task Publish<T>(T message, CancellationToken cancellationToken = default)
        where T : class;
}
