/*
 * Declares the message types a convention finds for one consumer.
 */
namespace MassTransit.Configuration;

using System.Collections.Generic;


public interface IConsumerMessageConvention
{
    IEnumerable<IMessageInterfaceType> GetMessageTypes();
}
