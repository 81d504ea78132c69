/*
 * Creates the consumer-factory and single-instance connectors for a consumer type T.
 */
namespace MassTransit.Configuration;


public interface IMessageConnectorFactory
{
    IConsumerMessageConnector<T> CreateConsumerConnector<T>()
        where T : class;

    IInstanceMessageConnector<T> CreateInstanceConnector<T>()
        where T : class;
}
