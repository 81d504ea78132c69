namespace MassTransit.Configuration;


/// <summary>
/// The configuration of the transport host a bus is connected to.
/// </summary>
public interface IHostConfiguration
{
}
