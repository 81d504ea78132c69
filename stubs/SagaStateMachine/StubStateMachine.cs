// Stand-in for the library's missing saga state machine engine: states, events and transitions, and the graph they make.
namespace Stubs.SagaStateMachine;

using MassTransit;
using MassTransit.SagaStateMachine;


/// <summary>
/// A state machine built from transitions: in a state, an event moves the instance to another state.
/// Instances start in <see cref="Initial" />, are kept by correlation id, and an event that the
/// instance's state has no transition for faults.
/// </summary>
public abstract class StubStateMachine<TInstance> :
    SagaStateMachine<TInstance>
    where TInstance : class, IStubStateMachineInstance, new()
{
    readonly Dictionary<Guid, TInstance> _instances = new();
    readonly List<(StubState From, StubEvent Event, StubState To)> _transitions = new();

    public StubState Initial { get; } = new("Initial");

    /// <summary>
    /// The events of the transitions, each once.
    /// </summary>
    public IEnumerable<StubEvent> Events => _transitions.Select(x => x.Event).Distinct();

    /// <summary>
    /// Vertices in order of first use, the initial state first; each transition gives an edge from its
    /// state to its event and one from its event to the state it leads to.
    /// </summary>
    public StateMachineGraph GetGraph()
    {
        var vertices = new Dictionary<object, Vertex>();
        var order = new List<Vertex>();

        Vertex GetVertex(object key, Func<Vertex> create)
        {
            if (!vertices.TryGetValue(key, out var vertex))
            {
                vertices[key] = vertex = create();
                order.Add(vertex);
            }

            return vertex;
        }

        Vertex StateVertex(StubState state) => GetVertex(state, () => new Vertex(typeof(StubState), typeof(TInstance), state.Name, false));

        StateVertex(Initial);

        var edges = new List<(Vertex From, Vertex To)>();
        foreach (var (from, @event, to) in _transitions)
        {
            var fromVertex = StateVertex(from);
            var eventVertex = GetVertex(@event, () => new Vertex(typeof(Event), @event.MessageType, @event.Name, false));
            var toVertex = StateVertex(to);

            edges.Add((fromVertex, eventVertex));
            edges.Add((eventVertex, toVertex));
        }

        return new StateMachineGraph(order, edges.Distinct().Select(x => new Edge(x.From, x.To)));
    }

    /// <summary>
    /// Moves the instance the message is for through the transition of its current state.
    /// </summary>
    public Task Raise<TMessage>(StubEvent<TMessage> @event, TMessage message)
        where TMessage : class
    {
        var correlationId = @event.GetCorrelationId(message);

        lock (_instances)
        {
            if (!_instances.TryGetValue(correlationId, out var instance))
            {
                instance = new TInstance
                {
                    CorrelationId = correlationId,
                    CurrentState = Initial.Name
                };
            }

            var transition = _transitions.FirstOrDefault(x => x.Event == @event && x.From.Name == instance.CurrentState);
            if (transition.To == null)
                throw new InvalidOperationException($"{@event.Name} is not accepted in state {instance.CurrentState} ({correlationId})");

            instance.CurrentState = transition.To.Name;
            _instances[correlationId] = instance;
        }

        return Task.CompletedTask;
    }

    protected void Initially(StubEvent @event, StubState to)
    {
        During(Initial, @event, to);
    }

    protected void During(StubState from, StubEvent @event, StubState to)
    {
        _transitions.Add((from, @event, to));
    }
}
