/*
 * Supplies consumer and instance connectors for one consumer type and message type pair handled by
 * a conventional Consume method. Both connectors are built together on the first request and share
 * one ConventionalConsumerMessageFilter, so later requests reuse the same objects.
 */
namespace MassTransit.Configuration;

using System;
using System.Diagnostics.CodeAnalysis;
using Middleware;


/// <summary>
/// Creates a consumer/instance connector for convention-based consumers
/// </summary>
/// <typeparam name="TConsumer"></typeparam>
/// <typeparam name="TMessage"></typeparam>
public class ConventionalConsumerInterfaceType<
    [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.NonPublicMethods)]TConsumer,
    [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.NonPublicMethods)]TMessage> :
    IMessageInterfaceType
    where TConsumer : class
    where TMessage : class
{
    /// <summary>
    /// Deferred so the filter and both connectors are built only when a connector is first
    /// requested; Lazy's default mode runs that construction once, even under concurrent access.
    /// </summary>
    private readonly Lazy<IMessageConnectorFactory> _consumeConnectorFactory;

    public ConventionalConsumerInterfaceType()
    {
        _consumeConnectorFactory = new Lazy<IMessageConnectorFactory>(() => new ConsumeMessageConnectorFactory());
    }

    public Type MessageType => typeof(TMessage);

    public IConsumerMessageConnector<T> GetConsumerConnector<T>()
        where T : class
    {
        return _consumeConnectorFactory.Value.CreateConsumerConnector<T>();
    }

    public IInstanceMessageConnector<T> GetInstanceConnector<T>()
        where T : class
    {
        return _consumeConnectorFactory.Value.CreateInstanceConnector<T>();
    }


    class ConsumeMessageConnectorFactory :
        IMessageConnectorFactory
    {
        readonly ConsumerMessageConnector<TConsumer, TMessage> _consumerConnector;
        readonly InstanceMessageConnector<TConsumer, TMessage> _instanceConnector;

        public ConsumeMessageConnectorFactory()
        {
            var filter = new ConventionalConsumerMessageFilter<TConsumer, TMessage>();

            _consumerConnector = new ConsumerMessageConnector<TConsumer, TMessage>(filter);
            _instanceConnector = new InstanceMessageConnector<TConsumer, TMessage>(filter);
        }

        public IConsumerMessageConnector<T> CreateConsumerConnector<T>()
            where T : class
        {
            // The connector is built for TConsumer and TMessage; if it does not implement the
            // interface for the requested T, the cast yields null and an ArgumentException is
            // thrown instead of returning null.
            return _consumerConnector as IConsumerMessageConnector<T>
                ?? throw new ArgumentException("The consumer type did not match the connector type");
        }

        /// <summary>
        /// Implemented explicitly, so it is reachable only through IMessageConnectorFactory; it
        /// uses the same type check as CreateConsumerConnector.
        /// </summary>
        IInstanceMessageConnector<T> IMessageConnectorFactory.CreateInstanceConnector<T>()
        {
            return _instanceConnector as IInstanceMessageConnector<T>
                ?? throw new ArgumentException("The consumer type did not match the connector type");
        }
    }
}
