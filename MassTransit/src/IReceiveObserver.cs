/*
 * Is called before and after a message is received, after a consumer handles it or faults, with
 * the elapsed time and consumer type name, and when receiving faults.
 */
namespace MassTransit;


public interface IReceiveObserver
{
    Task PreReceive(ReceiveContext context);

    Task PostReceive(ReceiveContext context);

    Task PostConsume<T>(ConsumeContext<T> context, TimeSpan duration, string consumerType)
        where T : class;

    Task ConsumeFault<T>(ConsumeContext<T> context, TimeSpan duration, string consumerType, Exception exception)
        where T : class;

    Task ReceiveFault(ReceiveContext context, Exception exception);
}
