namespace MassTransit.Metadata;

using System.Collections.Generic;
using System.Globalization;


public class SubscriptionMetadata
{
    public string SourceName { get; set; }
    public string DestinationType { get; set; }
    public string DestinationName { get; set; }
    public string? SubscriptionName { get; set; }
    public string SubscriptionType { get; set; }
    public string RoutingKey { get; set; }
    public long? ActiveMessageCount { get; set; }
    public long? DeadLetterMessageCount { get; set; }
    public List<TransportMetadataProperty> Properties { get; set; } = new();
    public DateTime LastUpdated { get; set; }

    /// <summary>
    /// The number held by the property of this key, or null when there is none or it is not a number.
    /// </summary>
    public long? GetNumberProperty(string key)
    {
        var property = Properties.FirstOrDefault(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));

        return property?.Value is IConvertible value && long.TryParse(value.ToString(CultureInfo.InvariantCulture), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out var number)
            ? number
            : null;
    }
}
