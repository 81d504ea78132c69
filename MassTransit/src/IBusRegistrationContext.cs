namespace MassTransit;


/// <summary>
/// The services of the application that a bus is configured with.
/// </summary>
public interface IBusRegistrationContext :
    IServiceProvider
{
    /// <summary>
    /// The type the bus is registered as, which names the bus.
    /// </summary>
    Type GetBusType();
}
