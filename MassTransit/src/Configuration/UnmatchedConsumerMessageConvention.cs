namespace MassTransit.Configuration;

using System.Collections.Generic;


/// <summary>
/// The convention of a type that the conventions do not apply to: it consumes nothing.
/// </summary>
public class UnmatchedConsumerMessageConvention :
    IConsumerMessageConvention
{
    public static readonly UnmatchedConsumerMessageConvention Instance = new();

    public IEnumerable<IMessageInterfaceType> GetMessageTypes()
    {
        return [];
    }
}
