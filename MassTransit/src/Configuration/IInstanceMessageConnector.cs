namespace MassTransit.Configuration;


/// <summary>
/// Connects one consumer instance to the consume pipe; every message goes to that instance.
/// </summary>
public interface IInstanceMessageConnector<TConsumer>
    where TConsumer : class
{
    ConnectHandle ConnectInstance(IConsumePipeConnector consumePipe, TConsumer instance);
}
