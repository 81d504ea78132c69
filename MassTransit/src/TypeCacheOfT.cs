/*
 * Works out T's short name once for each closed type, through TypeCache.
 */
namespace MassTransit;


public static class TypeCache<T>
{
    public static string ShortName { get; } = TypeCache.GetShortName(typeof(T));
}
