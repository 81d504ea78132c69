/*
 * Lists a consumer's message interface types, one for each Consume method found by
 * ConventionalConsumerMethodCache; because Select is lazy, every enumeration creates new interface
 * type objects.
 */
namespace MassTransit.Configuration;

using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;


public class ConventionalConsumerMessageConvention<
    [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.NonPublicMethods)]
    TConsumer> :
    IConsumerMessageConvention
    where TConsumer : class
{
    public IEnumerable<IMessageInterfaceType> GetMessageTypes()
    {
        return ConventionalConsumerMethodCache<TConsumer>.Methods
            .Select(method => method.GetInterfaceType(typeof(TConsumer)));
    }
}
