/*
 * Is told when a consumer is configured on an endpoint, and when one of its message types is
 * configured.
 */
namespace MassTransit;


public interface IConsumerConfigurationObserver
{
    void ConsumerConfigured<TConsumer>(IConsumerConfigurator<TConsumer> configurator)
        where TConsumer : class;

    void ConsumerMessageConfigured<TConsumer, TMessage>(IConsumerMessageConfigurator<TConsumer, TMessage> configurator)
        where TConsumer : class
        where TMessage : class;
}
