namespace MassTransit;


/// <summary>
/// Returned when an observer is connected; disposing it disconnects the observer.
/// </summary>
public interface ConnectHandle :
    IDisposable
{
}
