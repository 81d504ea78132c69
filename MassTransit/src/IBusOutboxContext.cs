namespace MassTransit;


/// <summary>
/// The bus outbox of the current scope; in <see cref="BusOutboxMode.Scoped" /> mode, messages published
/// through the scope are held until the outbox is committed.
/// </summary>
public interface IBusOutboxContext
{
    BusOutboxMode Mode { get; set; }
}
