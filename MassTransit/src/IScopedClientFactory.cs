namespace MassTransit;


/// <summary>
/// Creates request clients within the current scope.
/// </summary>
public interface IScopedClientFactory
{
    IRequestClient<T> CreateRequestClient<T>(RequestTimeout timeout = default)
        where T : class;
}
