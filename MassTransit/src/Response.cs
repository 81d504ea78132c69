/*
 * Carries a response message of type T and is covariant in T.
 */
namespace MassTransit;


public interface Response<out T>
    where T : class
{
    T Message { get; }
}
