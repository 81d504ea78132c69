/*
 * Finds, by reflection, the public Consume methods of a consumer type marked with
 * ConsumerAttribute and caches them once per consumer type. The scan runs lazily on the first
 * access to Methods or GetMethod, checks each signature and indexes the methods by message type.
 * Each entry can then build the closed ConventionalConsumerInterfaceType that connects its message
 * type.
 */
namespace MassTransit.Configuration;

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Threading.Tasks;
using Internals;


/// <summary>
/// Describes one Consume method: the message type it handles, its MethodInfo, and whether its first
/// parameter is ConsumeContext&lt;T&gt; rather than the bare message.
/// </summary>
readonly struct ConventionalConsumerMethod
{
    public ConventionalConsumerMethod(Type messageType, MethodInfo method, bool usesConsumeContext)
    {
        MessageType = messageType;
        Method = method;
        UsesConsumeContext = usesConsumeContext;
    }

    public Type MessageType { get; }

    public MethodInfo Method { get; }

    public bool UsesConsumeContext { get; }

    public IMessageInterfaceType GetInterfaceType(Type consumerType)
    {
        // Closes ConventionalConsumerInterfaceType over the consumer and message types at runtime
        // and creates a new instance on each call.
        return (IMessageInterfaceType)Activator.CreateInstance(
            typeof(ConventionalConsumerInterfaceType<,>).MakeGenericType(consumerType, MessageType))!;
    }
}

static class ConventionalConsumerMethodCache<
    [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.NonPublicMethods)] TConsumer>
    where TConsumer : class
{
    public const int MaxAdditionalParameters = 8;

    /// <summary>
    /// The Lazy is created on the first touch of Cached; in its default mode it also caches an
    /// exception from CreateCache, so a configuration error is rethrown on every later access.
    /// </summary>
    static class Cached
    {
        internal static readonly Lazy<CacheResult> Result = new Lazy<CacheResult>(CreateCache);
    }

    readonly struct CacheResult
    {
        public CacheResult(ConventionalConsumerMethod[] methods, Dictionary<Type, ConventionalConsumerMethod> methodsByMessageType)
        {
            Methods = methods;
            MethodsByMessageType = methodsByMessageType;
        }

        public ConventionalConsumerMethod[] Methods { get; }

        public Dictionary<Type, ConventionalConsumerMethod> MethodsByMessageType { get; }

        public static readonly CacheResult Empty = new CacheResult(Array.Empty<ConventionalConsumerMethod>(),
            new Dictionary<Type, ConventionalConsumerMethod>());
    }


    public static ConventionalConsumerMethod[] Methods => Cached.Result.Value.Methods;

    public static MethodInfo GetMethod<TMessage>()
        where TMessage : class
    {
        // A consumer without ConsumerAttribute has an empty cache, so this throws for every
        // message type.
        if (Cached.Result.Value.MethodsByMessageType.TryGetValue(typeof(TMessage), out var method))
            return method.Method;

        throw new ConfigurationException(
            $"Consumer type {TypeCache<TConsumer>.ShortName} does not define Consume(ConsumeContext<{TypeCache<TMessage>.ShortName}>)");
    }


    static CacheResult CreateCache()
    {
        if (!typeof(TConsumer).HasAttribute<ConsumerAttribute>())
            return CacheResult.Empty;

        if (!typeof(IConsumer).IsAssignableFrom(typeof(TConsumer)))
        {
            throw new ConfigurationException(
                $"Consumer type {TypeCache<TConsumer>.ShortName} must implement {nameof(IConsumer)} when using {nameof(ConsumerAttribute)}");
        }

        var allMethods = typeof(TConsumer).GetMethods(BindingFlags.Public | BindingFlags.Instance);
        var methods = new List<ConventionalConsumerMethod>(allMethods.Length);
        var methodsByMessageType = new Dictionary<Type, ConventionalConsumerMethod>();

        for (var i = 0; i < allMethods.Length; i++)
        {
            MethodInfo method = allMethods[i];
            if (!IsConsumeMethod(method))
                continue;

            var parameters = method.GetParameters();
            // The first parameter carries the message. For example, Consume(ConsumeContext<Order>,
            // a, b) has two additional parameters; more than eight additional parameters, which is
            // more than nine in all, is rejected.
            var additionalParameterCount = parameters.Length - 1;
            if (additionalParameterCount > MaxAdditionalParameters)
            {
                throw new ConfigurationException(
                    $"Consumer type {TypeCache<TConsumer>.ShortName} method {method.Name} exceeds the maximum supported number of additional Consume method parameters ({MaxAdditionalParameters})");
            }

            // Consume(Order) and Consume(ConsumeContext<Order>) both resolve to the message type
            // Order.
            var messageType = GetMessageType(parameters[0].ParameterType);
            var consumerMethod = new ConventionalConsumerMethod(messageType, method, UsesConsumeContext(parameters[0].ParameterType));

            // Two Consume methods that resolve to the same message type, even in different
            // parameter forms, are an error; neither one silently replaces the other.
            if (methodsByMessageType.ContainsKey(messageType))
            {
                throw new ConfigurationException(
                    $"Consumer type {TypeCache<TConsumer>.ShortName} has multiple Consume methods for message types: " +
                    TypeCache.GetShortName(messageType));
            }

            methodsByMessageType.Add(messageType, consumerMethod);
            methods.Add(consumerMethod);
        }

        // Reached only when the attribute is present, so an attributed consumer without a usable
        // Consume method fails configuration.
        if (methods.Count == 0)
        {
            throw new ConfigurationException(
                $"Consumer type {TypeCache<TConsumer>.ShortName} does not define any valid Consume(ConsumeContext<T>) methods");
        }

        return new CacheResult(methods.ToArray(), methodsByMessageType);
    }

    static Type GetMessageType(Type parameterType)
    {
        if (!UsesConsumeContext(parameterType))
            return parameterType;

        return parameterType.GetGenericArguments()[0];
    }

    static bool UsesConsumeContext(Type parameterType)
    {
        return parameterType.IsGenericType && parameterType.GetGenericTypeDefinition() == typeof(ConsumeContext<>);
    }

    static bool IsConsumeMethod(MethodInfo method)
    {
        // A method that fails any of these checks is skipped without being reported, which can
        // leave an attributed consumer with no valid methods.
        if (method.Name != "Consume" || method.IsStatic || method.ContainsGenericParameters)
            return false;

        // The return type must be exactly Task or ValueTask, so methods returning Task<T> or void
        // are excluded.
        if (method.ReturnType != typeof(Task) && method.ReturnType != typeof(ValueTask))
            return false;

        var parameters = method.GetParameters();
        if (parameters.Length == 0)
            return false;

        for (var i = 0; i < parameters.Length; i++)
        {
            // IsByRef covers ref, in and out parameters; any such parameter disqualifies the
            // method.
            if (parameters[i].IsOut || parameters[i].ParameterType.IsByRef)
                return false;
        }

        Type parameterType = parameters[0].ParameterType;
        // Repeats the ConsumeContext<T> unwrapping done in GetMessageType, so the message type can
        // be validated before the method is accepted.
        Type messageType = parameterType.IsGenericType && parameterType.GetGenericTypeDefinition() == typeof(ConsumeContext<>)
            ? parameterType.GetGenericArguments()[0]
            : parameterType;

        return MessageTypeCache.IsValidMessageType(messageType);
    }
}
