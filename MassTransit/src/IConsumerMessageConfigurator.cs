/*
 * Declares no members; it pairs a consumer type with one message type.
 */
namespace MassTransit;


public interface IConsumerMessageConfigurator<TConsumer, TMessage>
    where TConsumer : class
    where TMessage : class
{
}
