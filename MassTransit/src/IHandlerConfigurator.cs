/*
 * Declares no members; it is typed by the handled message.
 */
namespace MassTransit;


public interface IHandlerConfigurator<TMessage>
    where TMessage : class
{
}
