/*
 * Serializes a string-keyed dictionary to JSON with the default System.Text.Json options. Instance
 * is one shared object, and the class has no fields.
 */
namespace MassTransit.Serialization;

using System.Collections.Generic;
using System.Text.Json;


public class SystemTextJsonMessageSerializer
{
    public static readonly SystemTextJsonMessageSerializer Instance = new();

    public string SerializeDictionary(IDictionary<string, object> dictionary)
    {
        return JsonSerializer.Serialize(dictionary);
    }
}
