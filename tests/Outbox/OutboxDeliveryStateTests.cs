/*
 * Checks how OutboxDeliveryState stores a delivery retry count. It writes the count into a
 * message's properties, serialized as JSON, and reads it back from those properties. One test
 * round-trips the count alongside other properties. The other pins down which stored value types
 * read as a count.
 */
namespace MassTransit.Tests.Outbox;

using System.Text.Json;
using MassTransit.Middleware;


public class OutboxDeliveryStateTests
{
    [Fact]
    public void The_retry_count_written_to_the_properties_reads_back_with_the_other_properties()
    {
        var message = new StoredMessage { Properties = new Dictionary<string, object> { ["Priority"] = 2, ["Tenant"] = null! } };

        // The count comes back as a new JSON string. The last assertion shows that the original
        // message is left reading zero.
        var json = OutboxDeliveryState.SetDeliveryRetryCount(message, 3);

        var stored = new StoredMessage { Properties = Read(json) };
        Assert.Equal(3, OutboxDeliveryState.GetDeliveryRetryCount(stored));
        // Priority comes back as a long because Read turns every JSON number into one.
        Assert.Equal(2L, stored.Properties["Priority"]);
        // A property whose value is null does not survive the round trip.
        Assert.False(stored.Properties.ContainsKey("Tenant"));
        Assert.Equal(0, OutboxDeliveryState.GetDeliveryRetryCount(message));
    }

    /// <summary>
    /// An int, a long and a digit string all read as 4. A double, non-numeric text and null all
    /// read as 0.
    /// </summary>
    [Theory]
    [InlineData(4, 4)]
    [InlineData(4L, 4)]
    [InlineData("4", 4)]
    [InlineData("four", 0)]
    [InlineData(4.0, 0)]
    [InlineData(null, 0)]
    public void A_retry_count_reads_from_an_int_a_long_or_a_numeric_string_and_anything_else_reads_zero(object? value, int expected)
    {
        var message = new StoredMessage { Properties = new Dictionary<string, object> { ["MT-Outbox-DeliveryRetryCount"] = value! } };

        Assert.Equal(expected, OutboxDeliveryState.GetDeliveryRetryCount(message));
    }

    /// <summary>
    /// Reads the properties back as a store does: numbers as long, text as string.
    /// </summary>
    static Dictionary<string, object> Read(string json)
    {
        // GetString throws for JSON kinds other than string and null, so a boolean or object value
        // would fail here.
        return JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json)!
            .ToDictionary(x => x.Key, x => x.Value.ValueKind == JsonValueKind.Number ? (object)x.Value.GetInt64() : x.Value.GetString()!);
    }
}
