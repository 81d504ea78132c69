namespace MassTransit.Transports;

using Configuration;


/// <summary>
/// A bus as its transport sees it.
/// </summary>
public interface IBusInstance
{
    IHostConfiguration HostConfiguration { get; }
}
