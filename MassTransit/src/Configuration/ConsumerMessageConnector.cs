/*
 * Connects a consumer type to the consume pipe for one message type. ConnectConsumer wraps the
 * shared filter and the consumer factory in a private pipe. Each message sent through that pipe
 * calls the factory and hands the new consumer, with the context, to the filter.
 */
namespace MassTransit.Configuration;

using Middleware;


public class ConsumerMessageConnector<TConsumer, TMessage> :
    IConsumerMessageConnector<TConsumer>
    where TConsumer : class
    where TMessage : class
{
    readonly ConventionalConsumerMessageFilter<TConsumer, TMessage> _filter;

    public ConsumerMessageConnector(ConventionalConsumerMessageFilter<TConsumer, TMessage> filter)
    {
        _filter = filter;
    }

    /// <summary>
    /// The factory is not called here, only once a message arrives; the handle comes from the
    /// consume pipe connector.
    /// </summary>
    public ConnectHandle ConnectConsumer(IConsumePipeConnector consumePipe, Func<TConsumer> consumerFactory)
    {
        return consumePipe.ConnectConsumePipe(new ConsumerPipe(_filter, consumerFactory));
    }


    class ConsumerPipe :
        IPipe<ConsumeContext<TMessage>>
    {
        readonly Func<TConsumer> _consumerFactory;
        readonly ConventionalConsumerMessageFilter<TConsumer, TMessage> _filter;

        public ConsumerPipe(ConventionalConsumerMessageFilter<TConsumer, TMessage> filter, Func<TConsumer> consumerFactory)
        {
            _filter = filter;
            _consumerFactory = consumerFactory;
        }

        public Task Send(ConsumeContext<TMessage> context)
        {
            // A new consumer for each message
            return _filter.Send(_consumerFactory(), context);
        }

        /// <summary>
        /// Adds nothing to the probe context.
        /// </summary>
        public void Probe(ProbeContext context)
        {
        }
    }
}
