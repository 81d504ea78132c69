namespace MassTransit;


/// <summary>
/// An event of a state machine; graph vertices of this type are events, all others are states.
/// </summary>
public interface Event
{
    string Name { get; }
}
