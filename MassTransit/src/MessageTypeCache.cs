namespace MassTransit;


public static class MessageTypeCache
{
    /// <summary>
    /// A message type is a closed class or interface of the application: value types, strings, arrays,
    /// delegates and the framework's own System types are not messages.
    /// </summary>
    public static bool IsValidMessageType(Type type)
    {
        if (type.IsValueType || type.IsArray || type.ContainsGenericParameters || typeof(Delegate).IsAssignableFrom(type))
            return false;

        if (type.Namespace == "System" || type.Namespace?.StartsWith("System.", StringComparison.Ordinal) == true)
            return false;

        return type.IsClass || type.IsInterface;
    }
}
