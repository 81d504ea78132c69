/*
 * Publishes a message of any class type, with optional cancellation.
 */
namespace MassTransit;


public interface IPublishEndpoint
{
    Task Publish<T>(T message, CancellationToken cancellationToken = default)
        where T : class;
}
