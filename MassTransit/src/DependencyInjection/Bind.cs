namespace MassTransit.DependencyInjection;


/// <summary>
/// A value registered for one bus type, so that several buses in one container each get their own.
/// </summary>
public class Bind<TBus, TValue>
    where TBus : class
    where TValue : class
{
    public Bind(TValue value)
    {
        Value = value;
    }

    public TValue Value { get; }
}
