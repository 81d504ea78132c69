// Stand-in for the library's missing bus runtime: an in-process bus for the dashboard, the example and the tests.
namespace Stubs.Bus;

using System.Reflection;
using System.Text.Json;


/// <summary>
/// Creates a message of a contract type from an object holding its values: an interface contract gets a
/// proxy whose properties read those values, a class contract is copied through JSON.
/// </summary>
public static class StubMessageInitializer
{
    public static T Create<T>(object values)
        where T : class
    {
        if (values is T message)
            return message;

        if (!typeof(T).IsInterface)
            return JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(values))!;

        var proxy = DispatchProxy.Create<T, MessageProxy>();
        ((MessageProxy)(object)proxy).Values = values.GetType().GetProperties()
            .ToDictionary(x => x.Name, x => x.GetValue(values), StringComparer.OrdinalIgnoreCase);

        return proxy;
    }


    public class MessageProxy :
        DispatchProxy
    {
        public Dictionary<string, object?> Values { get; set; } = new();

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            var returnType = targetMethod!.ReturnType;
            if (targetMethod.Name.StartsWith("get_") && Values.TryGetValue(targetMethod.Name[4..], out var value)
                && (value == null ? !returnType.IsValueType : returnType.IsInstanceOfType(value)))
                return value;

            return returnType.IsValueType && returnType != typeof(void) ? Activator.CreateInstance(returnType) : null;
        }
    }
}
