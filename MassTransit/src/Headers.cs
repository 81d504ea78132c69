/*
 * Exposes every header as a key and object value pair.
 */
namespace MassTransit;

using System.Collections.Generic;


public interface Headers
{
    IEnumerable<KeyValuePair<string, object>> GetAll();
}
