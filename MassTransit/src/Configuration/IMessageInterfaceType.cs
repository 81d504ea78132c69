namespace MassTransit.Configuration;


/// <summary>
/// One message type a consumer consumes, with the connectors that deliver it to the consumer.
/// </summary>
public interface IMessageInterfaceType
{
    Type MessageType { get; }

    IConsumerMessageConnector<T> GetConsumerConnector<T>()
        where T : class;

    IInstanceMessageConnector<T> GetInstanceConnector<T>()
        where T : class;
}
