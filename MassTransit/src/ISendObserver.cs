/*
 * Is called before and after a message is sent, and when sending faults.
 */
namespace MassTransit;


public interface ISendObserver
{
    Task PreSend<T>(SendContext<T> context)
        where T : class;

    Task PostSend<T>(SendContext<T> context)
        where T : class;

    Task SendFault<T>(SendContext<T> context, Exception exception)
        where T : class;
}
