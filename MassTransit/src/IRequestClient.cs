namespace MassTransit;


/// <summary>
/// Sends requests of type <typeparamref name="TRequest" /> and waits for their responses.
/// </summary>
public interface IRequestClient<TRequest>
    where TRequest : class
{
    /// <summary>
    /// Sends a request whose properties are taken from <paramref name="values" />.
    /// </summary>
    Task<Response<T>> GetResponse<T>(object values, CancellationToken cancellationToken = default)
        where T : class;
}
