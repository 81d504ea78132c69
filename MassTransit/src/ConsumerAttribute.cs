namespace MassTransit;


/// <summary>
/// Marks a class implementing <see cref="IConsumer" /> whose public Consume methods each receive one
/// message type.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = true)]
public class ConsumerAttribute :
    Attribute
{
}
