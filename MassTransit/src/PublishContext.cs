/*
 * A send context for a published message; it adds nothing beyond SendContext<T>.
 */
namespace MassTransit;


public interface PublishContext<out T> :
    SendContext<T>
    where T : class
{
}
