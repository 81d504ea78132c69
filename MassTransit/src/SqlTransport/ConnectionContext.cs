namespace MassTransit.SqlTransport;


/// <summary>
/// A connection to the database of a SQL transport.
/// </summary>
public interface ConnectionContext
{
}
