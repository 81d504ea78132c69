namespace MassTransit;


/// <summary>
/// A running bus.
/// </summary>
public interface IBus :
    IPublishEndpoint
{
}
