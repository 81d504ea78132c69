namespace MassTransit;

using System.Collections.Concurrent;


/// <summary>
/// Short, readable type names: namespaces dropped, nested types joined with '+', generic arguments in
/// angle brackets.
/// </summary>
public static class TypeCache
{
    static readonly ConcurrentDictionary<Type, string> ShortNames = new();

    public static string GetShortName(Type type)
    {
        return ShortNames.GetOrAdd(type, CreateShortName);
    }

    static string CreateShortName(Type type)
    {
        if (type.IsGenericParameter)
            return type.Name;

        var name = type.IsNested ? $"{CreateShortName(type.DeclaringType!)}+{type.Name}" : type.Name;

        var tick = name.IndexOf('`');
        if (tick >= 0)
            name = name[..tick];

        if (!type.IsGenericType)
            return name;

        return $"{name}<{string.Join(",", type.GetGenericArguments().Select(CreateShortName))}>";
    }
}

