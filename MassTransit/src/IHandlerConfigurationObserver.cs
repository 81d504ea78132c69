/*
 * Is told when a handler for a message type is configured.
 */
namespace MassTransit;


public interface IHandlerConfigurationObserver
{
    void HandlerConfigured<TMessage>(IHandlerConfigurator<TMessage> configurator)
        where TMessage : class;
}
