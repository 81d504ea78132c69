/*
 * Connects one existing consumer instance to the consume pipe for one message type.
 * ConnectInstance wraps the shared filter and that instance in a private pipe. Every message sent
 * through the pipe goes to the filter with that same instance.
 */
namespace MassTransit.Configuration;

using Middleware;


public class InstanceMessageConnector<TConsumer, TMessage> :
    IInstanceMessageConnector<TConsumer>
    where TConsumer : class
    where TMessage : class
{
    readonly ConventionalConsumerMessageFilter<TConsumer, TMessage> _filter;

    public InstanceMessageConnector(ConventionalConsumerMessageFilter<TConsumer, TMessage> filter)
    {
        _filter = filter;
    }

    public ConnectHandle ConnectInstance(IConsumePipeConnector consumePipe, TConsumer instance)
    {
        return consumePipe.ConnectConsumePipe(new InstancePipe(_filter, instance));
    }


    class InstancePipe :
        IPipe<ConsumeContext<TMessage>>
    {
        readonly ConventionalConsumerMessageFilter<TConsumer, TMessage> _filter;
        readonly TConsumer _instance;

        public InstancePipe(ConventionalConsumerMessageFilter<TConsumer, TMessage> filter, TConsumer instance)
        {
            _filter = filter;
            _instance = instance;
        }

        public Task Send(ConsumeContext<TMessage> context)
        {
            // No consumer is created here, so messages sent at the same time all share this one
            // instance.
            return _filter.Send(_instance, context);
        }

        public void Probe(ProbeContext context)
        {
        }
    }
}
