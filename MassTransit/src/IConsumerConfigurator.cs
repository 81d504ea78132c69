/*
 * Declares no members; it is typed by the consumer being configured.
 */
namespace MassTransit;


public interface IConsumerConfigurator<TConsumer>
    where TConsumer : class
{
}
