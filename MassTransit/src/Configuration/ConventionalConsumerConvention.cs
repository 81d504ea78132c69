/*
 * Picks the consumer message convention for a type, based only on whether ConsumerAttribute is
 * present.
 */
namespace MassTransit.Configuration;

using System.Diagnostics.CodeAnalysis;


public class ConventionalConsumerConvention :
    IConsumerConvention
{
    public IConsumerMessageConvention GetConsumerMessageConvention<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.All)] T>()
        where T : class
    {
        // Inherited attributes count, because the lookup passes true.
        if (typeof(T).GetCustomAttributes(typeof(ConsumerAttribute), true).Length == 0)
            return UnmatchedConsumerMessageConvention.Instance;

        return new ConventionalConsumerMessageConvention<T>();
    }
}
