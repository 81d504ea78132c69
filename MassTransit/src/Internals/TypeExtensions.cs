namespace MassTransit.Internals;


public static class TypeExtensions
{
    /// <summary>
    /// True when the type or one of its base types carries the attribute.
    /// </summary>
    public static bool HasAttribute<T>(this Type type)
        where T : Attribute
    {
        return type.GetCustomAttributes(typeof(T), true).Length > 0;
    }
}
