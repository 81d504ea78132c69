/*
 * Tests that the convention for classes marked [Consumer] finds their Consume methods and wires
 * them to consume pipes. Each wiring test asks the convention for a consumer's message types, then
 * connects either a factory or a fixed instance for each type to ConsumePipe, a map from message
 * type to pipe, and sends TestConsumeContext values through it. OrderConsumer records what each
 * Consume method got, so the asserts can tell whether a method received the context or only the
 * message. The other nested classes each break one rule, and the tests check the
 * ConfigurationException text or which methods are dropped.
 */
namespace MassTransit.Tests.Configuration;

using MassTransit.Configuration;


public class ConventionalConsumerTests
{
    [Fact]
    public async Task Each_message_reaches_its_consume_method_through_the_convention()
    {
        var consumePipe = new ConsumePipe();
        // Gathers every consumer the factory builds, so its count shows how many were created.
        var consumers = new List<OrderConsumer>();

        foreach (var messageType in new ConventionalConsumerConvention().GetConsumerMessageConvention<OrderConsumer>().GetMessageTypes())
        {
            // The factory is handed to the connector rather than a consumer, so the count below
            // shows how often it is called.
            messageType.GetConsumerConnector<OrderConsumer>().ConnectConsumer(consumePipe, () =>
            {
                var consumer = new OrderConsumer();
                consumers.Add(consumer);
                return consumer;
            });
        }

        using var cancellation = new CancellationTokenSource();
        // Both contexts carry one token, so the last assert can compare the token the OrderShipped
        // method was handed.
        var placed = new TestConsumeContext<OrderPlaced>(new OrderPlaced(), cancellation.Token);
        var shipped = new TestConsumeContext<OrderShipped>(new OrderShipped(), cancellation.Token);
        await consumePipe.Send(placed);
        await consumePipe.Send(shipped);

        // A new consumer per message; the context or the message as the method asks, and the context's token.
        Assert.Equal(2, consumers.Count);
        // The placed message is sent first, so consumers[0] handled it; its Consume takes
        // ConsumeContext, so the very context object is recorded.
        Assert.Same(placed, Assert.Single(consumers[0].Received));
        // This method takes the message and a token, so the bare message is recorded instead of
        // its context.
        Assert.Same(shipped.Message, Assert.Single(consumers[1].Received));
        Assert.Equal(cancellation.Token, consumers[1].CancellationToken);
    }

    [Fact]
    public async Task The_instance_connector_delivers_every_message_to_the_given_instance()
    {
        var consumePipe = new ConsumePipe();
        var instance = new OrderConsumer();

        // One instance is connected for every message type, so no factory and no new consumers are
        // involved.
        foreach (var messageType in new ConventionalConsumerConvention().GetConsumerMessageConvention<OrderConsumer>().GetMessageTypes())
            messageType.GetInstanceConnector<OrderConsumer>().ConnectInstance(consumePipe, instance);

        var placed = new TestConsumeContext<OrderPlaced>(new OrderPlaced(), CancellationToken.None);
        var shipped = new TestConsumeContext<OrderShipped>(new OrderShipped(), CancellationToken.None);
        await consumePipe.Send(placed);
        await consumePipe.Send(shipped);

        // Placed is sent first and is consumed as a context, then shipped as a bare message, both
        // on the same instance.
        Assert.Equal(new object[] { placed, shipped.Message }, instance.Received);
    }

    [Fact]
    public void A_type_without_the_attribute_consumes_nothing()
    {
        // Unmarked has a Consume method but no [Consumer] attribute, and both the convention and
        // the message convention built directly are expected to yield nothing.
        Assert.Empty(new ConventionalConsumerConvention().GetConsumerMessageConvention<Unmarked>().GetMessageTypes());
        Assert.Empty(new ConventionalConsumerMessageConvention<Unmarked>().GetMessageTypes());
    }

    [Fact]
    public void Consumers_that_break_the_rules_are_rejected()
    {
        // Each class below breaks one rule: MarkedOnly lacks IConsumer, one class takes
        // OrderPlaced in two Consume methods, one has ten parameters, and one accepts only a
        // string.
        Assert.Contains("must implement IConsumer", Rejects<MarkedOnly>());
        Assert.Contains("multiple Consume methods", Rejects<TwoMethodsForOneMessage>());
        Assert.Contains("exceeds the maximum", Rejects<TooManyParameters>());
        Assert.Contains("does not define any valid", Rejects<NoValidMethod>());
    }

    [Fact]
    public void Methods_not_returning_Task_or_taking_by_ref_parameters_are_skipped()
    {
        var messageTypes = new ConventionalConsumerConvention().GetConsumerMessageConvention<SkippedMethods>().GetMessageTypes();

        // Of the four methods of SkippedMethods, the void one, the Task<int> one and the ref one
        // are expected to be dropped, leaving the OrderPlaced method, whose nine parameters stay
        // under the limit that the ten of TooManyParameters exceed.
        Assert.Equal(typeof(OrderPlaced), Assert.Single(messageTypes).MessageType);
    }

    static string Rejects<T>()
        where T : class
    {
        // Returns the ConfigurationException text for T; Assert.Throws fails the test when nothing
        // is thrown.
        return Assert.Throws<ConfigurationException>(() => new ConventionalConsumerConvention().GetConsumerMessageConvention<T>().GetMessageTypes())
            .Message;
    }


    public class OrderPlaced
    {
    }


    public class OrderShipped
    {
    }


    /// <summary>
    /// Has one Consume of each form the first test checks: a context returning Task, and a message
    /// with a token returning ValueTask.
    /// </summary>
    [Consumer]
    class OrderConsumer :
        IConsumer
    {
        public List<object> Received { get; } = [];
        public CancellationToken CancellationToken { get; private set; }

        public Task Consume(ConsumeContext<OrderPlaced> context)
        {
            Received.Add(context);
            return Task.CompletedTask;
        }

        public async ValueTask Consume(OrderShipped message, CancellationToken cancellationToken)
        {
            // Yielding makes the method finish only after an await, so the message is in Received
            // for the asserts only if the pipe awaits the returned ValueTask.
            await Task.Yield();
            Received.Add(message);
            CancellationToken = cancellationToken;
        }
    }


    class Unmarked
    {
        public Task Consume(OrderPlaced message) => Task.CompletedTask;
    }


    [Consumer]
    class MarkedOnly
    {
        public Task Consume(OrderPlaced message) => Task.CompletedTask;
    }


    [Consumer]
    class TwoMethodsForOneMessage :
        IConsumer
    {
        public Task Consume(OrderPlaced message) => Task.CompletedTask;
        public Task Consume(ConsumeContext<OrderPlaced> context) => Task.CompletedTask;
    }


    [Consumer]
    class TooManyParameters :
        IConsumer
    {
        public Task Consume(OrderPlaced message, int a, int b, int c, int d, int e, int f, int g, int h, int i) => Task.CompletedTask;
    }


    [Consumer]
    class NoValidMethod :
        IConsumer
    {
        public Task Consume(string message) => Task.CompletedTask;
    }


    [Consumer]
    class SkippedMethods :
        IConsumer
    {
        public Task Consume(OrderPlaced message, int a, int b, int c, int d, int e, int f, int g, int h) => Task.CompletedTask;
        public void Consume(OrderShipped message) { }
        public Task<int> Consume(ConsumeContext<OrderShipped> context) => Task.FromResult(0);
        public Task Consume(Unmarked message, ref int count) => Task.CompletedTask;
    }


    /// <summary>
    /// The consume pipes a receive endpoint holds, one per message type.
    /// </summary>
    class ConsumePipe :
        IConsumePipeConnector,
        ConnectHandle
    {
        /// <summary>
        /// Holds one pipe per message type; Add throws when a second pipe is connected for the same
        /// type.
        /// </summary>
        readonly Dictionary<Type, object> _pipes = new();

        public ConnectHandle ConnectConsumePipe<T>(IPipe<ConsumeContext<T>> pipe)
            where T : class
        {
            _pipes.Add(typeof(T), pipe);
            // It serves as its own handle, and Dispose does nothing, so disconnecting is not
            // exercised.
            return this;
        }

        public Task Send<T>(TestConsumeContext<T> context)
            where T : class
        {
            // Finds the pipe by the message type; a type with no connected pipe throws
            // KeyNotFoundException.
            return ((IPipe<ConsumeContext<T>>)_pipes[typeof(T)]).Send(context);
        }

        public void Dispose()
        {
        }
    }


    /// <summary>
    /// Carries only the message and the token: the other members give null or throw
    /// NotSupportedException, so a consume path that publishes, sends or responds would fail the
    /// test.
    /// </summary>
    record TestConsumeContext<T>(T Message, CancellationToken CancellationToken) :
        ConsumeContext<T>
        where T : class
    {
        public ReceiveContext ReceiveContext => null!;
        public DateTime? SentTime => null;
        public Uri? SourceAddress => null;
        public Uri? DestinationAddress => null;
        public Guid? ConversationId => null;

        public Task Publish<TMessage>(TMessage message, CancellationToken cancellationToken = default)
            where TMessage : class => throw new NotSupportedException();

        public Task Send<TMessage>(Uri destinationAddress, TMessage message, CancellationToken cancellationToken = default)
            where TMessage : class => throw new NotSupportedException();

        public Task RespondAsync<TResponse>(TResponse message)
            where TResponse : class => throw new NotSupportedException();
    }
}
