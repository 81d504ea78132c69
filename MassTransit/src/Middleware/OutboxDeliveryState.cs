/*
 * Reads and writes a delivery retry count kept under a prefixed key in an outbox message's
 * property dictionary. Reading accepts int, long or numeric string values and falls back to zero.
 * Writing returns a JSON string of the updated properties instead of changing the context.
 */
namespace MassTransit.Middleware;

using System;
using System.Collections.Generic;
using Serialization;


/// <summary>
/// Outbox delivery state stored in the OutboxMessageContext Properties dictionary.
/// </summary>
public static class OutboxDeliveryState
{
    const string InternalPropertyPrefix = "MT-Outbox-";
    const string DeliveryRetryCountProperty = InternalPropertyPrefix + "DeliveryRetryCount";

    public static int GetDeliveryRetryCount(OutboxMessageContext context)
    {
        if (!context.Properties.TryGetValue(DeliveryRetryCountProperty, out var value) || value == null)
            return 0;

        if (value is int i)
            return i;

        if (value is long l)
            return (int)l;

        // A string value such as "3" parses to 3; any other type, or a string that fails to parse,
        // yields 0.
        if (value is string s && int.TryParse(s, out var parsed))
            return parsed;

        return 0;
    }

    public static string SetDeliveryRetryCount(OutboxMessageContext context, int retryCount)
    {
        // The copy drops null-valued entries and replaces any existing retry count, so the count
        // is always present in the result.
        var copy = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in context.Properties)
        {
            if (property.Value != null)
                copy[property.Key] = property.Value;
        }

        copy[DeliveryRetryCountProperty] = retryCount;

        return SystemTextJsonMessageSerializer.Instance.SerializeDictionary(copy);
    }
}
