namespace MassTransit.Middleware;

using System.Reflection;
using Configuration;


/// <summary>
/// Calls the consumer's Consume method for the message type, with the context or the message as its
/// first argument. A further CancellationToken parameter gets the context's token; any other further
/// parameter gets its default value.
/// </summary>
public class ConventionalConsumerMessageFilter<TConsumer, TMessage>
    where TConsumer : class
    where TMessage : class
{
    readonly MethodInfo _method;
    readonly ParameterInfo[] _parameters;
    readonly bool _usesConsumeContext;

    public ConventionalConsumerMessageFilter()
    {
        _method = ConventionalConsumerMethodCache<TConsumer>.GetMethod<TMessage>();
        _parameters = _method.GetParameters();
        _usesConsumeContext = ConventionalConsumerMethodCache<TConsumer>.Methods.First(x => x.Method == _method).UsesConsumeContext;
    }

    public async Task Send(TConsumer consumer, ConsumeContext<TMessage> context)
    {
        var arguments = new object?[_parameters.Length];
        arguments[0] = _usesConsumeContext ? context : context.Message;

        for (var i = 1; i < _parameters.Length; i++)
        {
            var parameter = _parameters[i];
            arguments[i] = parameter.ParameterType == typeof(CancellationToken)
                ? context.CancellationToken
                : parameter.HasDefaultValue
                    ? parameter.DefaultValue
                    : null;
        }

        var result = _method.Invoke(consumer, BindingFlags.DoNotWrapExceptions, null, arguments, null);

        if (result is ValueTask valueTask)
            await valueTask.ConfigureAwait(false);
        else
            await ((Task)result!).ConfigureAwait(false);
    }
}
