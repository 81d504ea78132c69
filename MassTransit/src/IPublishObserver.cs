/*
 * Is called before and after a message is published, and when publishing faults.
 */
namespace MassTransit;


public interface IPublishObserver
{
    Task PrePublish<T>(PublishContext<T> context)
        where T : class;

    Task PostPublish<T>(PublishContext<T> context)
        where T : class;

    Task PublishFault<T>(PublishContext<T> context, Exception exception)
        where T : class;
}
