namespace MassTransit.Configuration;


/// <summary>
/// Connects a consumer type to the consume pipe, creating a consumer for each message.
/// </summary>
public interface IConsumerMessageConnector<TConsumer>
    where TConsumer : class
{
    ConnectHandle ConnectConsumer(IConsumePipeConnector consumePipe, Func<TConsumer> consumerFactory);
}
