namespace MassTransit.DependencyInjection;


public static class BindExtensions
{
    /// <summary>
    /// The value bound to the bus type, or null when none is registered.
    /// </summary>
    public static T? GetBoundValue<T>(this IServiceProvider provider, Type busType)
        where T : class
    {
        var bindType = typeof(Bind<,>).MakeGenericType(busType, typeof(T));

        return provider.GetService(bindType) is { } bind
            ? (T?)bindType.GetProperty(nameof(Bind<object, object>.Value))!.GetValue(bind)
            : null;
    }
}
