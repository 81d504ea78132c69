namespace MassTransit.Configuration;

using System.Diagnostics.CodeAnalysis;


/// <summary>
/// Finds the messages a consumer type consumes.
/// </summary>
public interface IConsumerConvention
{
    IConsumerMessageConvention GetConsumerMessageConvention<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.All)] T>()
        where T : class;
}
